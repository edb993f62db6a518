using System;

namespace Brimerel.Adapt.BaseModel
{
    public class BaseResultRoot
    {
        /// <summary>
        /// A result is a success until an error is set.
        /// </summary>
        public bool IsSuccess => Error == null;

        public string Error { get; set; }

        public string ErrorDetail { get; set; }

        public Exception Exception { get; set; }
    }

    public class BaseResult<T> : BaseResultRoot
    {
        public T Result { get; set; }

        /// <summary>
        /// Bytes of request body sent.
        /// </summary>
        public int SentContentSize { get; set; }

        /// <summary>
        /// Milliseconds the call took.
        /// </summary>
        public double Elapsed { get; set; }
    }

    public class NullResult
    {
    }
}

namespace Brimerel.Adapt.BaseModel.QueryOptions
{
}
