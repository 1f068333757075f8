/*
 * Adds a typed payload to the base message, serialized under the JSON name data.
 */
using Newtonsoft.Json;
using System;

namespace QuikSharp {
    /// <summary>
    /// Base type for messages sent via interop.
    /// Message with Data.
    /// </summary>
    /// <typeparam name="T">Message payload type.</typeparam>
    internal class Message<T> : BaseMessage {
        public Message() : base() { }

        /// <summary>
        /// Calls the parameterless base constructor, then sets Command, CreatedTime and ValidUntil
        /// itself with the same millisecond arithmetic, so the fields match those of the base's
        /// command-taking constructor.
        /// </summary>
        public Message(T message, string command, DateTime? validUntil = null) : base() {
            Command     = command;
            CreatedTime = DateTime.Now.Ticks/1000/10 - Epoch;
            ValidUntil  = validUntil;
            Data        = message;
        }

        [JsonProperty(PropertyName = "data")]
        public T Data { get; set; }
    }
}
