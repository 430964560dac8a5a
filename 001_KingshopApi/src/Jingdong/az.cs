namespace Kingshop.Api.Jingdong
{
    // Request body of the cloud EncryptValue/DecryptValue APIs: the shop token and the records.
    public class az<T1, T2>
    {
        public az(T1 token, T2 orderSensitiveInfo)
        {
            this.token = token;
            this.orderSensitiveInfo = orderSensitiveInfo;
        }

        public T1 token { get; set; }

        public T2 orderSensitiveInfo { get; set; }
    }
}
