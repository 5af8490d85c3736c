/// <summary>
/// A battle stage: each side's combat strength on the field.
/// </summary>
public class Battle : Stage {
    public FixedPoint StrengthOrder;
    public FixedPoint StrengthChaos;

    /// <summary>
    /// A side's share of both sides' strength, 0..1: 0.5 when even. bOfEnemy gives its enemy's share.
    /// </summary>
    public FixedPoint GetCombatEffectiveness(ESide eSide, bool bOfEnemy) {
        FixedPoint total = StrengthOrder + StrengthChaos;
        if (total.ToFloat() <= 0f) {
            return (FixedPoint)0.5f;
        }
        FixedPoint strength = ((eSide == ESide.Order) != bOfEnemy) ? StrengthOrder : StrengthChaos;
        return strength / total;
    }
}
