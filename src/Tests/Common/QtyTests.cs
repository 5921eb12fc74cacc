/*
 * Checks that Qty reads quantities with spaces between thousands and a comma as the decimal mark,
 * and checks how it rounds and counts decimals.
 */
using Mon_Gestionnaire_Pro.Common;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests.Common;

public class QtyTests
{
    [Fact]
    public void TryParse_AcceptsFrenchInput()
    {
        Assert.True(Qty.TryParse("1 234,5", out var quantity));
        Assert.Equal(1234.5m, quantity);
        Assert.False(Qty.TryParse("1,234.5", out _));
        Assert.False(Qty.TryParse("  ", out _));
    }

    [Fact]
    public void Round_KeepsAtMostThreeDecimalsAwayFromZero()
    {
        // Asking for five decimals still gives 1.001, so at most three places are kept, and the
        // midpoint 1.0005 rounds up.
        Assert.Equal(1.001m, Qty.Round(1.0005m, 5));
        Assert.Equal(3m, Qty.Round(2.5m, 0));
        Assert.True(Qty.ExceedsDecimals(1.25m, 1));
        Assert.False(Qty.ExceedsDecimals(1.2m, 1));
    }
}
