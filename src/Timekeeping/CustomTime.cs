/*
 * Wraps the system clock and Unity's Time readings in small provider classes, each exposing one
 * value.
 */
using UnityEngine;

namespace Timekeeping {
    class SystemClock : global::Valsafen.IDateTimeProvider {
        /// <summary>
        /// DateTime.Now is local time, not UTC.
        /// </summary>
        public System.DateTime Now { get => System.DateTime.Now; }
    }
}
namespace TimeSources {
    class DeltaTimeProvider : App.Materials.L {
        /// <summary>
        /// Scaled by Time.timeScale, unlike the unscaled variant below.
        /// </summary>
        public float DeltaTime() => UnityEngine.Time.deltaTime;
    }
    class UnscaledDeltaTimeProvider : App.Materials.L {
        public float UnscaledDeltaTime() => UnityEngine.Time.unscaledDeltaTime;
    }
    class TimeAsDoubleProvider : App.Materials.l {
        public double TimeAsDouble() => UnityEngine.Time.timeAsDouble;
    }
    class UnscaledTimeAsDoubleProvider : App.Materials.l {
        public double UnscaledTimeAsDouble() => UnityEngine.Time.unscaledTimeAsDouble;
    }
}
