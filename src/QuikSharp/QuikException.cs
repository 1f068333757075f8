/*
 * Defines LuaException as the common base exception here and derives TransactionException from it;
 * each carries only a message.
 */
using System;

namespace QuikSharp {
    /// <summary>
    /// Base class for all exceptions, defined in QuikSharp.
    /// </summary>
    public class LuaException : Exception {
        public LuaException(string message) : base(message) {}
    }

    public class TransactionException : LuaException {
        public TransactionException(string message) : base(message) {}
    }
}
