using BraroLio.Core.ErrorDoctor;

namespace BraroLio.Core.Tests;

public sealed class ErrorDoctorTests
{
    private const string Cs0246Line =
        "Assets/CoolPack/Scripts/Spinner.cs(1,7): error CS0246: The type or namespace name 'DG' could not be found (are you missing a using directive or an assembly reference?)";

    [Fact]
    public void PastedErrorWithoutCatalogueRulesGetsTheUnityFallbackSteps()
    {
        var result = new ErrorDoctorMatcher([]).Diagnose(Cs0246Line);

        Assert.True(result.UsedFallback);
        Assert.Contains("Unity", result.FallbackTitle);
        Assert.NotEmpty(result.FallbackSteps);
    }
}
