/*
 * Three build channels with numeric values 0 to 2; Release is the default value.
 */
namespace Elledex.Module.Win.Helpers {
    public enum BuildChannel {
        Release = 0,
        Insider = 1,
        Dev = 2
    }
}
