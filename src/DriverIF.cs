/*
 * Defines three trace depth levels, and two global callback types, one of which passes a string by
 * reference.
 */
namespace Siemens.Common.Trace
{
    public enum TraceDepth
    {
        None = 0,
        Error,
        Information,
    }
}

public delegate void DelegateTraceOnOffNotifier(bool bTraceOn);
public delegate void DelegateWatchWindowFunction(ref string watchWindowString);
