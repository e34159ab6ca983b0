/*
 * Envelope serialized as a command's output, holding the payload, exit code, error text and
 * exception stack under lowercase JSON names.
 */
using Newtonsoft.Json;

namespace CertificatesTool.Output.Data
{
    public class CommonJsonResponse
    {
        [JsonProperty("data")]
        public object Data { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("stack")]
        public string Stack { get; set; }
    }
}
