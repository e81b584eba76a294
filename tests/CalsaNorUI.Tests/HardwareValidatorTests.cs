using CalsaNor.UI;
using Xunit;

namespace CalsaNorUI.Tests
{
    // This machine has no WMI, so the validator sees no processor, model or drivers.
    public class HardwareValidatorTests
    {
        [Fact]
        public void RefusesMachineWithoutWmi() => Assert.False(HardwareValidator.IsHardwareCompatible());

        [Fact]
        public void DriverVersionsFallBackWithoutWmi()
        {
            Assert.Equal("0.0.0.0", HardwareValidator.GetIntelNpuDriverVersion());
            Assert.Equal("0.0.0.0", HardwareValidator.GetIntelGpuDriverVersion());
        }
    }
}
