/*
 * Exception whose message is "Missing required parameter: " followed by the given parameter name.
 */
using System;

namespace Addin.Api.Exceptions
{
    public class MandatoryParameterMissingException : Exception
    {
        public MandatoryParameterMissingException(string mandatoryParameter)
            : base("Missing required parameter: " + mandatoryParameter)
        {
        }
    }
}
