using System.Web.Services.Protocols;
using System.Xml.Serialization;

[XmlType(Namespace = "http://www.torvoza.com/")]
[XmlRoot(Namespace = "http://www.torvoza.com/", IsNullable = false)]
public class MySoapHeader : SoapHeader {
    public string UserNo;

    public string PassWord;
}
