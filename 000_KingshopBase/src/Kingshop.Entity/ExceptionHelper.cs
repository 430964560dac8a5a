using System;

namespace Kingshop.Entity
{
    public class ExceptionHelper : Exception
    {
        public int errorCode { get; set; }

        public ExceptionHelper(string message, int errorCode) : base(message)
        {
            this.errorCode = errorCode;
        }
    }
}
