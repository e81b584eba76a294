using CalsaNor.UI;
using Xunit;

namespace CalsaNorUI.Tests
{
    // This machine has no WMI, so the validator sees no processor, model or drivers.
    public class HardwareValidatorTests
    {
        [Fact]
        public void RefusesMachineWithoutWmi() => Assert.False(HardwareValidator.IsHardwareCompatible());

        // The processor check refuses first here, so the model check is called on its own.
        [Fact]
        public void ModelCheckRefusesWhenModelQueryFails() => Assert.False((bool)typeof(HardwareValidator)
            .GetMethod("CheckBriveriaNucModel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null)!);

        [Fact]
        public void DriverVersionsFallBackWithoutWmi()
        {
            Assert.Equal("0.0.0.0", HardwareValidator.GetIntelNpuDriverVersion());
            Assert.Equal("0.0.0.0", HardwareValidator.GetIntelGpuDriverVersion());
        }
    }
}
