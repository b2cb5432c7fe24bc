namespace Pelravia;

/// <summary>What Polar sells for this product.</summary>
static class ProductInfo
{
    /// <summary>The Polar benefits whose license keys unlock Pelravia. None are known for this
    /// build, so activation answers that licensing isn't set up and sends no request.</summary>
    public static readonly string[] PolarBenefitIds = [];
}
