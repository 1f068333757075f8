/*
 * Shape of a message: optional id, command, creation time and optional expiry.
 */
using System;

namespace QuikSharp
{
    internal interface IMessage
    {
        long? Id { get; set; }

        string Command { get; set; }

        long CreatedTime { get; set; }

        DateTime? ValidUntil { get; set; }
    }
}
