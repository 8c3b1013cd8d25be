/*
 * Declares a device enum and the delegate signatures that components use to pass flags, numbers,
 * strings, string lists or USB message lists to one another through callbacks and events.
 */
using System.Collections.Generic;

using BelsaLio.Communication.USBData;

namespace BelsaLio.Utilities
{
    /// <summary>
    /// Members take 0, 1 and 2 in order, so an unset field of this type is DensiCHEK, not Unknown
    /// or Unspecified.
    /// </summary>
    public enum ZalreviaDevice
    {
        DensiCHEK,
        Unknown,
        Unspecified
    }

    public delegate void BoolCallback(bool isNewValue);
    public delegate void CharCallback(char character);
    public delegate void EmptyCallback();
    public delegate void EmptyEventHandler(object sender);
    public delegate void BelsaLioEventHandler(object sender, List<USBBelsaLioMessage> messageList);
    public delegate void IntBoolCallback(int intValue, bool boolValue);
    public delegate void IntCallback(int number);
    public delegate int IntReturnEmptyCallback();
    public delegate void StringCallback(string message);
    public delegate void StringEventHandler(object sender, string output);
    public delegate void StringListCallback(List<string> newList);
    public delegate List<string> StringListReturnEmptyCallback();
    public delegate string StringReturnEmptyCallback();
    public delegate void StringStringStringCallback(string newText1, string newText2, string newText3);
    public delegate void TerminalEventHandler(object sender, List<USBTerminalMessage> messageList);
}
