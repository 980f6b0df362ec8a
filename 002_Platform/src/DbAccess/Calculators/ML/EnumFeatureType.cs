/*
 * Marks a feature as numerical (0) or categorical (1).
 */
namespace Risk.Platform.DbAccess.Calculators.ML {
    public enum EnumFeatureType {
        Numerical = 0,
        Categorical = 1
    }
}
