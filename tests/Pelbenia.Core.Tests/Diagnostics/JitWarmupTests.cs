/*
 * Covers JitWarmup.Prepare on this test assembly: it returns a count of what it prepared, and a
 * plan with the generics pass turned on prepares more than one with it turned off.
 */
using Pelbenia.Core.Diagnostics;
using Xunit;

namespace Pelbenia.Core.Tests.Diagnostics;

public class JitWarmupTests {
    // A field whose value-type instantiation only the generics pass prepares.
    private readonly Dictionary<int, long> _byValue = new();

    [Fact]
    public void PreparesTheAssemblyAndItsValueTypeInstantiations() {
        var assembly = typeof(JitWarmupTests).Assembly;

        // Generics = false leaves out the value-type instantiations, so this count must be the
        // smaller one.
        var plain = JitWarmup.Prepare(new JitWarmupPlan([assembly]) { Generics = false });
        var withGenerics = JitWarmup.Prepare(new JitWarmupPlan([assembly]));

        Assert.True(plain > 0);
        Assert.True(withGenerics > plain);
        Assert.Empty(_byValue);
    }
}
