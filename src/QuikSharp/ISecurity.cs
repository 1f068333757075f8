/*
 * Identifies a QUIK instrument by class and security code, which map to the JSON names class_code
 * and sec_code.
 */
using Newtonsoft.Json;

namespace QuikSharp
{
    /// <summary>
    /// Security identifier. You can use this interface
    /// </summary>
    public interface ISecurity
    {
        /// <summary>
        /// Quik class code
        /// </summary>
        [JsonProperty("class_code")]
        string ClassCode { get; set; }
        /// <summary>
        /// Security code
        /// </summary>
        [JsonProperty("sec_code")]
        string SecCode { get; set; }
        /// <summary>
        /// FullCode is read-only and has no JSON name.
        /// </summary>
        string FullCode { get; }
    }
}
