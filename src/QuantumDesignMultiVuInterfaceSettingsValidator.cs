/*
 * Checks that the interface's IP address is present and passes a loose format test.
 */
using System.Linq;
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    public sealed class QuantumDesignMultiVuInterfaceSettingsValidator : FluentValidator<QuantumDesignMultiVuInterfaceSettings>
    {
        public QuantumDesignMultiVuInterfaceSettingsValidator()
        {
            RuleFor(ts => ts.IpAddress)
                .NotEmpty()
                .WithMessage("TCP/IP address must be provided");

            RuleFor(ts => ts.IpAddress)
                .Must(BeAValidIpAddress)
                .WithMessage("TCP/IP address invalid");
        }

        private bool BeAValidIpAddress(string ipAddress) => 
            string.IsNullOrEmpty(ipAddress) ||
            ipAddress.Any(char.IsDigit);
    }
}
