/*
 * Exception carrying a fixed message for an unresponsive heartbeat.
 */
using System;

namespace Melmedex.Application.Azure
{
    public class HeartbeatException : Exception
    {
        public HeartbeatException() : base("Heartbeat not responding")
        { }
    }
}
