/*
 * Pairs the shared success and error fields with one availability payload, held in Data.
 */
namespace Kingshop.Api.XiaoHongShu
{
    using System.Runtime.CompilerServices;

    public class AvailableResult : BaseResult
    {
        public AvailableData Data { get; set; }
    }
}
