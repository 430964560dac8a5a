/*
 * Holds an integer code, a message string and a JSON text string as a response shape.
 */
namespace Kingshop.Api.Central
{
    public class CentralBaseResponse
    {
       public int code { get; set; }
       public string message { get; set; }
       public string CenterJson { get; set; }
    }
}
