/*
 * Exception carrying a fixed message for too few available elastic units.
 */
using System;

namespace Melmedex.Application.Azure
{
    public class NotEnoughAeusException : Exception
    {
        public NotEnoughAeusException() : base("Insufficient elastic units available")
        { }
    }
}
