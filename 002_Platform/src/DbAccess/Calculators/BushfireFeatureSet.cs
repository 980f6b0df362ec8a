/*
 * Holds one exposure's model inputs, its grid cell and a no-loss flag, and answers the feature
 * tests a tree-based model asks through Eval: numeric features by comparison and categorical ones
 * by bitmask membership.
 */
using System;
using System.Collections.Generic;
using Risk.Platform.DbAccess.Calculators.ML;
using Risk.Platform.Logic;

namespace Risk.Platform.DbAccess.Calculators
{
    /// <summary>
    /// Numerical and categorical features for bushfire risk assessment
    /// </summary>
    public class BushfireFeatureSet : MLFeatureSet
    {
        /// <summary>
        /// Equal and NotEqual treat numbers within 1e-6 of each other as equal, so 0.1000001 equals
        /// 0.1.
        /// </summary>
        static double _tolerance = 1e-6;
        public Quad Cell;
        public bool NoLoss;
        public Dictionary<string, double> NumericalFeatures;
        public Dictionary<string, int> CategoricalFeatures;

        /// <summary>
        /// val must box a double for numeric names and a byte for categorical ones, because the
        /// casts unbox those exact types. An unknown name, or an operator that no branch handles,
        /// returns false.
        /// </summary>
        public override bool Eval(string varName, Comparison op, object val)
        {
            if (NumericalFeatures.ContainsKey(varName))
            {
                switch(op)
                {
                    case Comparison.Equal:
                        return Math.Abs(NumericalFeatures[varName] - (double)val) < _tolerance;
                    case Comparison.NotEqual:
                        return Math.Abs(NumericalFeatures[varName] - (double)val) >= _tolerance;
                    case Comparison.LessThan:
                        return NumericalFeatures[varName] < (double)val;
                    case Comparison.LessOrEqual:
                        return NumericalFeatures[varName] <= (double)val;
                    case Comparison.GreaterThan:
                        return NumericalFeatures[varName] > (double)val;
                    case Comparison.GreaterOrEqual:
                        return NumericalFeatures[varName] >= (double)val;
                }
            }
            // IsIn succeeds when the mask bit at the category's value is set: value 2 with mask
            // 0b0000_0100 gives true, and with mask 0b0000_0011 gives false.
            if (CategoricalFeatures.ContainsKey(varName) && (op == Comparison.IsIn) && (((byte)val & (1 << CategoricalFeatures[varName])) > 0))
                return true;
            return false;
        }
    }
}
