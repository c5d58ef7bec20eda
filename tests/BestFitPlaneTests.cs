/*
 * Checks BestFitPlane.Compute against two point sets, given as a flat x,y,z array. The first set
 * lies exactly on a tilted plane; the second is a noisy ring. The test accepts the normal
 * (plane[0..2]) and offset (plane[3]) in either orientation.
 */
using System;
using Xunit;

public class BestFitPlaneTests
{
    [Fact]
    public void PointsOfATiltedPlaneGiveItsUnitNormalAndOffset()
    {
        // z = 0.5 x - 0.25 y + 2, i.e. 0.5 x - 0.25 y - z + 2 = 0, sampled on a grid.
        var xyz = new double[3 * 25];
        int k = 0;
        for (int i = -2; i <= 2; i++)
            for (int j = -2; j <= 2; j++)
            {
                xyz[k++] = i;
                xyz[k++] = j;
                xyz[k++] = 0.5 * i - 0.25 * j + 2;
            }

        var plane = new double[4];
        BestFitPlane.Compute(xyz, ref plane);

        // The normal of 0.5 x - 0.25 y - z + 2 = 0 is (0.5, -0.25, -1), with length sqrt(0.25 +
        // 0.0625 + 1) ≈ 1.1456, so the unit offset expected is 2 / 1.1456 ≈ 1.746.
        double length = Math.Sqrt(0.5 * 0.5 + 0.25 * 0.25 + 1);
        // Either sign of the normal is a valid fit, so the result is flipped, where needed, to
        // make plane[2] negative as in the expected values. For example, plane[2] = +0.873 gives
        // sign = -1.
        double sign = Math.Sign(plane[2]) * -1;
        Assert.Equal(0.5 / length, sign * plane[0], 6);
        Assert.Equal(-0.25 / length, sign * plane[1], 6);
        Assert.Equal(-1 / length, sign * plane[2], 6);
        Assert.Equal(2 / length, sign * plane[3], 6);
    }

    [Fact]
    public void NoisyPointsGiveTheLeastSquaresPlane()
    {
        // A level ring of points, alternately 0.1 above and below y = 1: the fit is y = 1.
        var xyz = new double[3 * 8];
        // Four points sit at y = 1.1 and four at y = 0.9, so the deviations cancel and the
        // least-squares plane is y = 1.
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            xyz[3 * i] = Math.Cos(a);
            xyz[3 * i + 1] = 1 + (i % 2 == 0 ? 0.1 : -0.1);
            xyz[3 * i + 2] = Math.Sin(a);
        }

        var plane = new double[4];
        BestFitPlane.Compute(xyz, ref plane);

        // The normal is ±(0, 1, 0), so only the size of plane[1] is checked. d / b = -1 means y -
        // 1 = 0 whatever the sign.
        Assert.Equal(1, Math.Abs(plane[1]), 6);
        Assert.Equal(-1, plane[3] / plane[1], 6);
    }
}
