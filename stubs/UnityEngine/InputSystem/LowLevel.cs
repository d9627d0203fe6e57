// Stand-in for UnityEngine.InputSystem.LowLevel (Input System package): the event pointer handed to
// InputSystem.onEvent. Every state change the host makes through InputTestDriver reaches
// listeners as one state event of its device.
using System;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputEventTypeInfo { FourCC typeStatic { get; } }

    public struct StateEvent : IInputEventTypeInfo
    {
        public static FourCC Type => new FourCC('S', 'T', 'A', 'T');
        public FourCC typeStatic => Type;
    }

    public struct InputEventPtr
    {
        readonly FourCC m_Type;
        readonly int m_DeviceId;
        readonly double m_Time;
        readonly bool m_Valid;
        internal InputEventPtr(FourCC type, int deviceId, double time) { m_Type = type; m_DeviceId = deviceId; m_Time = time; m_Valid = true; handled = false; }
        public FourCC type => m_Type;
        public bool handled { get; set; }
        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo
            => m_Valid && m_Type == default(TOtherEvent).typeStatic;
        public override string ToString() => m_Valid ? $"{m_Type} device={m_DeviceId} time={m_Time}" : "null";
    }
}
