/*
 * Serializes the response object as indented JSON using Json.NET.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace CertificatesTool.Output
{
    public class JsonOutputFormatter : IOutputFormatter
    {
        public string Format(int exitCode, object data, CommandLineContext context)
        {

			return JsonConvert.SerializeObject(
                    data,
                    new JsonSerializerSettings
                    {
                        Formatting = Formatting.Indented,
                        Error = (s, a) =>
                        {
                            // Marking each serialization error as handled skips the failing member
                            // instead of throwing. One unserializable value in the payload
                            // therefore does not lose the whole response.
                            a.ErrorContext.Handled = true;
                        },
                        ContractResolver = new DefaultContractResolver
                        {
                            IgnoreSerializableInterface = true
                        },
                    });

        }
    }
}
