/*
 * Declares the parameterless callback delegate and an internal constant holding one hour in
 * milliseconds.
 */
using Gardalor.Config;
using Gardalor.OrionCOMBridge;
using Gardalor.RealTimeFrameProviding;

namespace Gardalor.MacroscopOrionBridge
{
    public delegate void CallbackDelegate();

    internal static class Common
    {
        public const int OneHourInMs = 60 * 60 * 1000;
    }
}
