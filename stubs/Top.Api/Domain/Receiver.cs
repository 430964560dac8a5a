// Stand-in for the Taobao TOP SDK (not served by any registry): only the members this project calls.
namespace Top.Api.Domain
{
    public class Receiver
    {
        public string Name { get; set; }

        public string State { get; set; }

        public string City { get; set; }

        public string District { get; set; }

        public string Address { get; set; }

        public string Zip { get; set; }

        public string MobilePhone { get; set; }

        public string Phone { get; set; }

        public string Oaid { get; set; }
    }
}
