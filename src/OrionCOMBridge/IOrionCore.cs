/*
 * A dispatch-only COM interface, called by DispId, with one method that takes a string request and
 * returns a string, and one that passes an untyped event object.
 */
using System;
using System.Runtime.InteropServices;

namespace Gardalor.OrionCOMBridge
{
    [Guid("30EB1841-5407-11D4-AA1C-00001C031E8C"),
    ComVisible(true),
    InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IOrionCore
    {
        [DispId(1)]
        string DoCommand(string Req);

        [DispId(2)]
        void NewEvent(object Data);
    }
}
