/// <summary>
/// Least-squares plane through a set of points.
/// </summary>
public static class BestFitPlane
{
    /// <summary>
    /// xyz holds the points as x, y, z triples. plane receives a, b, c, d of a*x + b*y + c*z + d = 0,
    /// with the unit normal in plane[0..2]. Fewer than three points, or points on a line, leave plane
    /// unchanged.
    /// </summary>
    public static void Compute(double[] xyz, ref double[] plane)
    {
        int num_points = xyz.Length / 3;
        if (num_points < 3)
            return;

        double cx = 0, cy = 0, cz = 0;
        for (int i = 0; i < num_points; i++)
        {
            cx += xyz[3 * i];
            cy += xyz[3 * i + 1];
            cz += xyz[3 * i + 2];
        }
        cx /= num_points;
        cy /= num_points;
        cz /= num_points;

        // Covariance of the points about their centroid.
        double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
        for (int i = 0; i < num_points; i++)
        {
            double dx = xyz[3 * i] - cx, dy = xyz[3 * i + 1] - cy, dz = xyz[3 * i + 2] - cz;
            xx += dx * dx; xy += dx * dy; xz += dx * dz;
            yy += dy * dy; yz += dy * dz; zz += dz * dz;
        }

        // The normal solves the 2x2 system of the two axes that it leans on least; the axis whose
        // determinant is largest gives the best conditioned system.
        double det_x = yy * zz - yz * yz;
        double det_y = xx * zz - xz * xz;
        double det_z = xx * yy - xy * xy;
        double nx, ny, nz;
        if (det_x >= det_y && det_x >= det_z)
        {
            nx = det_x; ny = xz * yz - xy * zz; nz = xy * yz - xz * yy;
        }
        else if (det_y >= det_z)
        {
            nx = xz * yz - xy * zz; ny = det_y; nz = xy * xz - yz * xx;
        }
        else
        {
            nx = xy * yz - xz * yy; ny = xy * xz - yz * xx; nz = det_z;
        }

        double length = System.Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (length <= 0)
            return;

        plane[0] = nx / length;
        plane[1] = ny / length;
        plane[2] = nz / length;
        plane[3] = -(plane[0] * cx + plane[1] * cy + plane[2] * cz);
    }
}
