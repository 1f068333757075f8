/*
 * Base message that carries the JSON fields id, cmd, t and v. Id is not set here and stays null
 * until assigned.
 */
using Newtonsoft.Json;
using System;

namespace QuikSharp {
    /// <summary>
    /// Base class for IMessage implementations.
    /// Message without Data.
    /// </summary>
    internal abstract class BaseMessage : IMessage {
        /// <summary>
        /// A tick is 100 ns, so dividing by 10,000 gives milliseconds, and Epoch is the millisecond
        /// count at 1970-01-01 03:00.
        /// </summary>
        protected static readonly long Epoch =
            new DateTime(1970, 1, 1, 3, 0, 0, 0).Ticks/1000/10;

        protected BaseMessage(string command = "", DateTime? validUntil = null) {
            Command     = command;
            // Local time in milliseconds past that point; a clock reading 1970-01-01 03:00:01
            // gives 1000.
            CreatedTime = DateTime.Now.Ticks/1000/10 - Epoch;
            ValidUntil  = validUntil;
        }

        [JsonProperty(PropertyName = "id")]
        public long? Id { get; set; }

        [JsonProperty(PropertyName = "cmd")]
        public string Command { get; set; }

        [JsonProperty(PropertyName = "t")]
        public long CreatedTime { get; set; }

        [JsonProperty(PropertyName = "v")]
        public DateTime? ValidUntil { get; set; }
    }
}
