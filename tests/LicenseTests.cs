/*
 * Tests the licence logic on a view model created without running its constructor, so only the
 * licence object and application name are set and every other field keeps its default.
 */
using System.Runtime.CompilerServices;
using SikiRaku;
using Xunit;

namespace SikiRaku.Tests
{
    public class LicenseTests
    {
        /// <summary>A view model without its window, with the licence parts set as the program sets them.</summary>
        internal static MainWindow_vm NewVm()
        {
            var vm = (MainWindow_vm)RuntimeHelpers.GetUninitializedObject(typeof(MainWindow_vm));
            vm.lic = new License(vm);
            vm.aName = "SikiRaku";
            return vm;
        }

        [Fact]
        public void RegistrationDerivesTheApplicationNumberAndRejectsAForeignKey()
        {
            var vm = NewVm();
            // Setting vsNum is expected to derive a different, non-empty appNo that decodes back
            // to vsNum under the application name.
            vm.vsNum = "5A3C19F0";

            Assert.NotEqual("", vm.appNo);
            Assert.NotEqual(vm.vsNum, vm.appNo);
            Assert.Equal("5A3C19F0", vm.lic.DcString(vm.appNo, vm.aName));

            // A key encoded for another application name is rejected, and so is plain text.
            vm.licKey = vm.lic.EcString("AnotherApp", vm.vsNum);
            Assert.False(vm.LicChk);
            vm.licKey = "not a key";
            Assert.False(vm.LicChk);
        }

        [Fact]
        public void TitleSuffixFollowsLicenceEditionAndDaysUsed()
        {
            var vm = NewVm();
            // With a trial edition and 12.7 days used, the suffix counts 18 days left; at 30 days
            // it switches to " Free".
            vm.edition = CmnValue.Edition.Trial;
            vm.daysUsed = 12.7;
            Assert.Equal("trial 18days left", vm.GetTextAddTitle());
            vm.daysUsed = 30;
            Assert.Equal(" Free", vm.GetTextAddTitle());
            vm.edition = CmnValue.Edition.Free;
            Assert.Equal("_", vm.GetTextAddTitle());
            vm.daysUsed = 1;
            Assert.Equal("..", vm.GetTextAddTitle());
            vm.LicChk = true;
            Assert.Equal(".", vm.GetTextAddTitle());
        }
    }
}
