using System.CodeDom.Compiler;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

[GeneratedCode("wsdl", "2.0.50727.3038")]
[XmlType(Namespace = "http://www.torvoza.com/")]
[XmlRoot(Namespace = "http://www.torvoza.com/", IsNullable = false)]
public class MySoapHeader : SoapHeader {
    public string UserNo;

    public string PassWord;
}
