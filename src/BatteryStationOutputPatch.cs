using System;
using System.Collections.Generic;
using HarmonyLib;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;

namespace RecipesPP {
    /// <summary>
    /// Gives each Battery Station a buffer of empty battery cells. The drop in
    /// the station's stored fuel between updates is what it burned; a share of
    /// that is credited to the buffer as empty cells, which are then pushed out
    /// through every connected output port.
    /// </summary>
    public static class BatteryStationOutputPatch {
        /// <summary>
        /// All three maps are keyed by the station's entity id and live across updates; Clear and
        /// OnDestroyPostfix must drop them together so a reused id starts fresh.
        /// </summary>
        static readonly Dictionary<int, ProductBuffer> s_buffers = new Dictionary<int, ProductBuffer>();
        static readonly Dictionary<int, Quantity> s_lastFuel = new Dictionary<int, Quantity>();
        static readonly Dictionary<int, double> s_returnAccum = new Dictionary<int, double>();

        // Share of the burned fuel that comes back as empty cells.
        const double EMPTY_RETURN_RATE = 0.6;

        // Capacity of each station's empty-cell buffer.
        const int EMPTY_BUFFER_CAP = 500;

        static ProtosDb s_protosDb;
        static ProductProto s_emptyProto;
        static bool s_emptyProtoTried;

        public static void SetProtosDb(ProtosDb protosDb) { s_protosDb = protosDb; }

        /// <summary>Drops all per-station state.</summary>
        public static void Clear() {
            s_buffers.Clear();
            s_lastFuel.Clear();
            s_returnAccum.Clear();
        }

        public static void Apply(Harmony harmony) {
            var simUpdate = FindSimUpdate();
            if (simUpdate != null) {
                harmony.Patch(simUpdate, postfix: new HarmonyMethod(M(nameof(SimUpdatePostfix))));
            }
            var onDestroy = AccessTools.Method(typeof(FuelStation), "OnDestroy");
            if (onDestroy != null) {
                harmony.Patch(onDestroy, postfix: new HarmonyMethod(M(nameof(OnDestroyPostfix))));
            }
        }

        static System.Reflection.MethodInfo M(string name) {
            return typeof(BatteryStationOutputPatch).GetMethod(name,
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        }

        // Resolves FuelStation's implementation of IEntityWithSimUpdate.SimUpdate.
        static System.Reflection.MethodInfo FindSimUpdate() {
            try {
                var iface = AccessTools.TypeByName("Mafi.Core.Entities.IEntityWithSimUpdate");
                if (iface == null) return null;
                var map = typeof(FuelStation).GetInterfaceMap(iface);
                for (int i = 0; i < map.InterfaceMethods.Length; i++) {
                    if (map.InterfaceMethods[i].Name == "SimUpdate") return map.TargetMethods[i];
                }
            } catch (Exception) { }
            return null;
        }

        static void SimUpdatePostfix(FuelStation __instance) {
            try {
                if (__instance.Prototype.Id != BatteryVehiclesData.BatteryStationId) return;
                int idVal = __instance.Id.Value;
                ProductBuffer buffer = GetOrCreateBuffer(__instance);
                if (buffer == null) return;

                // The drop in stored fuel since the last update is what the station burned;
                // a share of it comes back as empty cells, fractions carried over.
                Quantity after = __instance.StoredFuel;
                Quantity before;
                // On the first update only the baseline is recorded, so fuel already in the
                // station is never counted as burned.
                if (!s_lastFuel.TryGetValue(idVal, out before)) {
                    s_lastFuel[idVal] = after;
                } else {
                    Quantity burned = before - after;
                    // A rise in stored fuel from refuelling is not burning; only drops add to the
                    // return.
                    if (burned.IsPositive) {
                        double accum;
                        s_returnAccum.TryGetValue(idVal, out accum);
                        accum += burned.Value * EMPTY_RETURN_RATE;
                        // Fractions carry over between updates: burning 3 per update at 0.6 gives
                        // 1.8, so 1 cell now with 0.8 kept, then 2.6 gives 2 cells with 0.6 kept.
                        int whole = (int)accum;
                        s_returnAccum[idVal] = accum - whole;
                        // StoreAsMuchAs stops at the 500 cap, so cells beyond the cap are lost,
                        // not queued.
                        if (whole > 0) buffer.StoreAsMuchAs(new Quantity(whole));
                    }
                    s_lastFuel[idVal] = after;
                }

                if (buffer.Quantity.IsNotPositive) return;

                // Push the empty cells through every connected output.
                foreach (IoPort p in __instance.Ports) {
                    if (!p.IsConnectedAsOutput) continue;
                    Quantity available = buffer.Quantity;
                    // Once the buffer is empty, the remaining ports are not tried.
                    if (available.IsNotPositive) break;
                    IoPortData portData = new IoPortData(p);
                    Quantity sent = portData.SendAsMuchAs(buffer.Product.WithQuantity(available));
                    // The buffer loses what the port took, so the next port is offered what
                    // remains.
                    if (sent.IsPositive) buffer.RemoveExactly(sent);
                }
            } catch (Exception) { }
        }

        // Drop the station's state when it is removed.
        static void OnDestroyPostfix(FuelStation __instance) {
            try {
                int idVal = __instance.Id.Value;
                s_buffers.Remove(idVal);
                s_lastFuel.Remove(idVal);
                s_returnAccum.Remove(idVal);
            } catch (Exception) { }
        }

        static ProductBuffer GetOrCreateBuffer(FuelStation station) {
            int idVal = station.Id.Value;
            ProductBuffer buffer;
            // A buffer is made lazily, on the first update that can resolve the empty-cell proto.
            if (s_buffers.TryGetValue(idVal, out buffer) && buffer != null) return buffer;
            ProductProto emptyProto = EmptyProto();
            if (emptyProto == null) return null;
            buffer = new ProductBuffer(new Quantity(EMPTY_BUFFER_CAP), emptyProto);
            s_buffers[idVal] = buffer;
            return buffer;
        }

        static ProductProto EmptyProto() {
            if (s_emptyProto != null) return s_emptyProto;
            // The proto lookup runs only once; if it fails, no station ever gets a buffer until
            // the process restarts.
            if (s_emptyProtoTried) return null;
            s_emptyProtoTried = true;
            try {
                ProductProto p;
                if (s_protosDb != null && s_protosDb.TryGetProto(BatteryData.EmptyBatteryId, out p)) {
                    s_emptyProto = p;
                }
            } catch (Exception) { }
            return s_emptyProto;
        }
    }
}
