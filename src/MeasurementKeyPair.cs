/*
 * Unordered pair of measurement keys: ordering by ID in the constructor makes both argument orders
 * yield equal pairs with equal hashes.
 */
using GSF.TimeSeries;
using System;

namespace IslandingDetection {
    public class MeasurementKeyPair : IEquatable<MeasurementKeyPair> {
        public MeasurementKey Key1 { get; }
        public MeasurementKey Key2 { get; }

        /// <summary>
        /// The larger ID goes to Key1, so IDs 3 and 7 give Key1=7, Key2=3 in either order.
        /// </summary>
        public MeasurementKeyPair(MeasurementKey key1, MeasurementKey key2) {
            if (key1.ID > key2.ID) {
                Key1 = key1;
                Key2 = key2;
            } else {
                Key1 = key2;
                Key2 = key1;
            }
        }
        public bool Equals(MeasurementKeyPair other) =>
            Key1.Equals(other.Key1) && Key2.Equals(other.Key2);
        public override bool Equals(object obj) =>
            obj is MeasurementKeyPair other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Key1, Key2);
    }
}
