/*
 * Implements a second-order (biquad) filter over 16-bit samples. setParams converts normalized
 * cutoff and resonance into five coefficients for the current FilterType. ProcessShort passes one
 * sample per call through the difference equation, keeping the last two inputs and outputs between
 * calls. Coefficients start at zero, so the output is silence until setParams has run, and the
 * kept history suits each instance to a single stream of samples.
 */
namespace selbevex
{
    public class MammothFilter
    {
        public enum FilterType
        {
            LowPass,
            HighPass,
            BandPass,
            Notch,
            AllPass
        }
        /// <summary>
        /// Previous input samples x[n-1] and x[n-2]; ly1 and ly2 below hold the previous outputs.
        /// </summary>
        private double lx1;
        private double lx2;

        private double ly1;
        private double ly2;

        /// <summary>
        /// Order is b0, b1, b2, -a1, -a2, all divided by a0, matching the terms ProcessShort
        /// multiplies.
        /// </summary>
        private double[] filtCoefTab = new double[5];

        public FilterType _filterType = FilterType.LowPass;

        public double Param_cutoff;

        public double Param_resonance;

        /// <summary>
        /// pc and pr remember the last setParams arguments so repeats return early; SetFilter
        /// resets pc so the next setParams recomputes for the new type, while the old coefficients
        /// stay in use until then.
        /// </summary>
        private double pc = double.MinValue;

        private double pr = double.MinValue;

        public MammothFilter(FilterType filterType)
        {
            this._filterType = filterType;
        }

        public void SetFilter(FilterType filterType)
        {
            this._filterType = filterType;
            pc = double.MinValue;
        }

        public void setParams(double _param_cutoff, double _param_resonance)
        {
            if (_param_cutoff == pc && _param_resonance == pr)
            {
                return;
            }

            pc = _param_cutoff;
            pr = _param_resonance;

            double alpha;
            double omega;
            double sine;
            double cosine;

            double a0 = 0.0;
            double a1 = 0.0;
            double a2 = 0.0;
            double b0 = 0.0;
            double b1 = 0.0;
            double b2 = 0.0;

            // Inputs are fractions: cutoff 0.5 becomes 11025 Hz and resonance 0.5 becomes 63.5,
            // and both are then clamped.
            double cutoff = _param_cutoff * 22050.0;
            double resonanc = _param_resonance * 127.0;

            // limit the ranges, because we don't want to blow out any
            // speakers or go out of bounds
            if (cutoff < 100.0)
                cutoff = 100.0;
            if (cutoff > 22000.0)
                cutoff = 22000.0;
            if (resonanc < 1.0)
                resonanc = 1.0;
            if (resonanc > 127.0)
                resonanc = 127.0;

            this.Param_cutoff = cutoff;
            this.Param_resonance = resonanc;

            omega = 2.0 * System.Math.PI * this.Param_cutoff /
                    (double)(44100);

            sine = (double)System.Math.Sin(omega);

            cosine = (double)System.Math.Cos(omega);

            // Q is resonance/16. Worked example: 11025 Hz at the 44100 Hz rate gives omega pi/2,
            // sine 1 and cosine essentially 0, and resonance 16 gives alpha 1, so LowPass yields
            // coefficients 0.25, 0.5, 0.25, 0, 0.
            alpha = sine / (this.Param_resonance / 16.0);

            switch (_filterType)
            {
                case FilterType.LowPass:
                    b0 = (1 - cosine) / 2;
                    b1 = 1 - cosine;
                    b2 = (1 - cosine) / 2;
                    a0 = 1 + alpha;
                    a1 = -2 * cosine;
                    a2 = 1 - alpha;
                    break;


                case FilterType.HighPass:
                    b0 = (1 + cosine) / 2;
                    b1 = -(1 + cosine);
                    b2 = (1 + cosine) / 2;
                    a0 = 1 + alpha;
                    a1 = -2 * cosine;
                    a2 = 1 - alpha;
                    break;


                case FilterType.BandPass:
                    b0 = alpha;
                    b1 = 0;
                    b2 = -alpha;
                    a0 = 1 + alpha;
                    a1 = -2 * cosine;
                    a2 = 1 - alpha;
                    break;


                case FilterType.AllPass:
                    b0 = 1 - alpha;
                    b1 = -2 * cosine;
                    b2 = 1 + alpha;
                    a0 = 1 + alpha;
                    a1 = -2 * cosine;
                    a2 = 1 - alpha;
                    break;


                case FilterType.Notch:
                    b0 = 1;
                    b1 = -2 * cosine;
                    b2 = 1;
                    a0 = 1 + alpha;
                    a1 = -2 * cosine;
                    a2 = 1 - alpha;
                    break;
            }

            filtCoefTab[0] = b0 / a0;
            filtCoefTab[1] = b1 / a0;
            filtCoefTab[2] = b2 / a0;
            filtCoefTab[3] = -a1 / a0;
            filtCoefTab[4] = -a2 / a0;
        }

        private int outM;

        private int temp_y;

        public short ProcessShort(short InputValue)
        {
            outM = InputValue;
            temp_y = (int)(filtCoefTab[0] * outM + filtCoefTab[1] * lx1 + filtCoefTab[2] * lx2
                + filtCoefTab[3] * ly1 + filtCoefTab[4] * ly2);
            ly2 = ly1;
            // The feedback history keeps the int-truncated, unclamped output.
            ly1 = temp_y;
            lx2 = lx1;
            lx1 = outM;
            outM = temp_y;
            // Saturates rather than wraps: 40000 returns 32767.
            return (short)System.Math.Max(short.MinValue, System.Math.Min(short.MaxValue, outM));
        }
    }
}
