namespace PostureMonitor
{
    /// <summary>
    /// A natural cubic spline through the points (x[i], y[i]), x ascending.
    /// </summary>
    public class CubicSpline
    {
        private readonly float[] x;
        private readonly float[] y;
        /// <summary>The second derivative at each point; zero at both ends.</summary>
        private readonly float[] m;

        public CubicSpline(float[] x, float[] y)
        {
            this.x = x;
            this.y = y;
            int n = x.Length;
            m = new float[n];
            // Tridiagonal system for the inner second derivatives, solved by elimination.
            var diagonal = new float[n];
            var rhs = new float[n];
            for (int i = 1; i < n - 1; i++)
            {
                float h0 = x[i] - x[i - 1], h1 = x[i + 1] - x[i];
                diagonal[i] = 2 * (h0 + h1);
                rhs[i] = 6 * ((y[i + 1] - y[i]) / h1 - (y[i] - y[i - 1]) / h0);
                if (i > 1)
                {
                    float factor = h0 / diagonal[i - 1];
                    diagonal[i] -= factor * h0;
                    rhs[i] -= factor * rhs[i - 1];
                }
            }
            for (int i = n - 2; i > 0; i--)
            {
                m[i] = (rhs[i] - (x[i + 1] - x[i]) * m[i + 1]) / diagonal[i];
            }
        }

        public float Eval(float t)
        {
            int i = 0;
            while (i < x.Length - 2 && t > x[i + 1]) i++;
            float h = x[i + 1] - x[i];
            float a = (x[i + 1] - t) / h, b = (t - x[i]) / h;
            return a * y[i] + b * y[i + 1] + ((a * a * a - a) * m[i] + (b * b * b - b) * m[i + 1]) * h * h / 6;
        }
    }
}
