/*
 * Two queries: the ground height at an x/z point, and a predicted hit point for a swing.
 */
namespace ValheimMCP
{
    internal interface ISwingProbe
    {
        float Ground(float x, float z);
        bool Predict(float sx, float sz, float feetY, float yawDeg, out float hx, out float hy, out float hz);
    }
}
