/*
 * A named parameter whose value starts at 0 and must stay within -1 to 1 inclusive.
 */
using System;

namespace selbevex.ProModels
{
    public class ProParam
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        private double value = 0;

        public double Value {
            get => value;
            set
            {
                // Anything outside [-1, 1] throws and leaves the old value in place; 1.0 itself is
                // accepted.
                if(value < -1 || value > 1)
                {
                    throw new Exception("Value out of range");
                }
                this.value = value;
            }
        }
    }
}
