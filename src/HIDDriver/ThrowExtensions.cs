/*
 * Argument guards written as Throw.If.Null(...) or Throw.If.OutOfRange(...). Throw.If is always
 * null, and the extension methods run on that null receiver, throwing on bad input.
 */
using System;
using System.Collections.Generic;

namespace BelsaLio.HIDDriver
{
    internal sealed class Throw
    {
        private Throw() { }
        public static Throw If { get { return null; } }
    }

    static class ThrowExtensions
    {
        public static Throw Null<T>(this Throw self, T value, string paramName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }

            return null;
        }
        
        public static Throw OutOfRange<T>(this Throw self, IList<T> buffer, int offset, int count)
        {
            Throw.If.Null(buffer, "buffer");
            
            // Offset may equal the count and count may be zero, so a 10-item buffer accepts offset
            // 10 with count 0 but rejects offset 10 with count 1.
            if (offset < 0 || offset > buffer.Count)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0 || count > (buffer.Count - offset))
            {
                throw new ArgumentOutOfRangeException("count");
            }

            return null;
        }
    }
}
