/// <summary>
/// The game's fixed-point number: 16 fraction bits, so the same sums give the same result on every device.
/// </summary>
public struct FixedPoint {
    const int FRACTION_BITS = 16;
    const long ONE = 1L << FRACTION_BITS;

    long m_nRaw;

    public static explicit operator FixedPoint(float f) {
        FixedPoint result;
        result.m_nRaw = (long)(f * ONE);
        return result;
    }

    public static FixedPoint operator +(FixedPoint a, FixedPoint b) {
        a.m_nRaw += b.m_nRaw;
        return a;
    }

    public static FixedPoint operator *(FixedPoint a, FixedPoint b) {
        a.m_nRaw = (a.m_nRaw * b.m_nRaw) >> FRACTION_BITS;
        return a;
    }

    public static FixedPoint operator /(FixedPoint a, FixedPoint b) {
        a.m_nRaw = (a.m_nRaw << FRACTION_BITS) / b.m_nRaw;
        return a;
    }

    public float ToFloat() {
        return (float)m_nRaw / ONE;
    }
}
