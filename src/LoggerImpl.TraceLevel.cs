/*
 * Keeps currentTraceLevelofTC in step with the TraceConcept service in two ways. TraceCheck polls
 * the service on each timer tick, and TraceOnOffNotifierCbf runs when the service reports tracing
 * switched on or off. Both set the mask to 0 while tracing is off, which silences every LOG*
 * method.
 */
namespace Siemens.Common.Trace
{
    #region "LoggerImpl"

    public static partial class LoggerImpl
    {
        #region "Private methods"

        private static void TraceCheck(object source, System.Timers.ElapsedEventArgs e)
        {
            if (traceConcept != null)
            {
                bool bTraceOn = true;

                uint tmpTraceLevel = traceConcept.GetActualTraceLevel(out bTraceOn);
                if (bTraceOn == false)
                    currentTraceLevelofTC = 0;
                else
                    currentTraceLevelofTC = tmpTraceLevel;
            }
        }   // End TraceCheck

        #endregion

        #region "Callbacks"

        private static void TraceOnOffNotifierCbf(bool bIsTraceOn)
        {
            bool bTraceOn = true;

            if (bIsTraceOn == false)
                currentTraceLevelofTC = 0;
            else
                currentTraceLevelofTC = traceConcept.GetActualTraceLevel(out bTraceOn);
        }   // End TraceOnOffNotifierCbf

        #endregion
    }

    #endregion
}
