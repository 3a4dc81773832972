using System;

namespace SyneZo.Core.Models
{
    /// <summary>
    /// Written here in place of the maker's SyneZo.Core package, which is missing: it keeps the
    /// message and the error that a response is given.
    /// </summary>
    public class BaseResponse
    {
        public string ResultInfo { set; get; } = string.Empty;

        public Exception? Exception { set; get; }

        public BaseResponse()
        {

        }

        public BaseResponse(string resultInfo)
        {
            ResultInfo = resultInfo;
        }

        public BaseResponse(Exception ex, string resultInfo)
        {
            Exception = ex;
            ResultInfo = resultInfo;
        }
    }
}
