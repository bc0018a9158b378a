/*
 * Holds one fixed cap of 50 for lair points, read through a property.
 */
namespace PassiveTree {
    public static class Lairs {
        public static int PointsCap => 50;
    }
}
