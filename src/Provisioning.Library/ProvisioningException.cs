/*
 * An exception carrying a provisioning step's failure message and the exception that caused it.
 */
using System;

namespace Provisioning.Library
{
    public class ProvisioningException : Exception
    {
        public ProvisioningException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
