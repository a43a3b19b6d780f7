/*
 * Gathers selected internal values from a set of Settlement objects through reflection and writes
 * the combined result onto one settlement. Capture reads each settlement once through Add, and
 * each value is folded by its own rule. The food debt duration keeps the largest value, the counts
 * and the three health accumulators are summed, months of food keeps the smallest value, and
 * recycling buffers are summed per product. ApplyTo then overwrites those fields on a target
 * settlement and replaces its recycling buffers. IsSupported should be checked first, because
 * every read and write goes through a FieldInfo that is null when Settlement has no field of that
 * name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Products;

namespace COISkylines
{
    /// <summary>
    /// Instances are only created inside Capture, so each state reflects exactly one pass over one
    /// settlement list.
    /// </summary>
    internal sealed class SettlementCarryoverState
    {
        /// <summary>
        /// Includes non-public instance fields, so private fields declared on Settlement are found
        /// by name.
        /// </summary>
        private const BindingFlags InstanceFieldFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Each lookup runs once, when this class is first initialised; a field that is not found
        /// leaves its FieldInfo null, and IsSupported reports it.
        /// </summary>
        private static readonly FieldInfo s_foodDebtDuration = FindField("<FoodDebtDuration>k__BackingField");
        private static readonly FieldInfo s_foodDebtPopDays = FindField("<NonSatisfiedFoodDebtDaysPops>k__BackingField");
        private static readonly FieldInfo s_workersWithheld = FindField("<NumberOfWorkersWithheld>k__BackingField");
        private static readonly FieldInfo s_monthsOfFood = FindField("<MonthsOfFood>k__BackingField");
        private static readonly FieldInfo s_foodHealthAccumulator = FindField("m_foodCategoriesSatisfactionSumPerMonth");
        private static readonly FieldInfo s_healthcareAccumulator = FindField("m_healthcareSumLastMonth");
        private static readonly FieldInfo s_wasteHealthAccumulator = FindField("m_healthPenaltySumThisMonth");
        private static readonly FieldInfo s_recyclingBuffers = FindField("m_recyclingBuffers");
        private static readonly FieldInfo s_recyclingBuffersCache = FindField("m_recyclingBuffersCache");

        /// <summary>
        /// Holds the summed recycling quantity per product across all captured settlements; ApplyTo
        /// copies it into the target's buffers.
        /// </summary>
        private readonly Dictionary<ProductProto, PartialQuantityLarge> m_recyclingByProduct = new Dictionary<ProductProto, PartialQuantityLarge>();
        /// <summary>
        /// Starts at zero and only grows, because Add keeps the largest duration it sees.
        /// </summary>
        private Duration m_foodDebtDuration = Duration.Zero;
        private int m_foodDebtPopDays;
        private int m_workersWithheld;
        /// <summary>
        /// Starts at int.MaxValue so that the first Math.Min in Add takes the settlement's value;
        /// for example, settlements holding 3 and 5 give 3.
        /// </summary>
        private int m_monthsOfFood = int.MaxValue;
        private Percent m_foodHealthAccumulator = Percent.Zero;
        private Percent m_healthcareAccumulator = Percent.Zero;
        private Percent m_wasteHealthAccumulator = Percent.Zero;

        private SettlementCarryoverState()
        {
        }

        /// <summary>
        /// Returns false when any required field was not found; error then lists the descriptions
        /// of all missing fields, joined with commas. Capture and ApplyTo should not be called in
        /// that case.
        /// </summary>
        public static bool IsSupported(out string error)
        {
            List<string> missing = new List<string>();
            AddMissing(missing, s_foodDebtDuration, "food debt duration");
            AddMissing(missing, s_foodDebtPopDays, "food debt population-days");
            AddMissing(missing, s_workersWithheld, "withheld workers");
            AddMissing(missing, s_monthsOfFood, "months of food");
            AddMissing(missing, s_foodHealthAccumulator, "food health accumulator");
            AddMissing(missing, s_healthcareAccumulator, "healthcare accumulator");
            AddMissing(missing, s_wasteHealthAccumulator, "waste health accumulator");
            AddMissing(missing, s_recyclingBuffers, "recycling buffers");
            AddMissing(missing, s_recyclingBuffersCache, "recycling buffer cache");

            if (missing.Count == 0)
            {
                error = null;
                return true;
            }

            error = "The installed game assembly is missing required fields: " + string.Join(", ", missing) +
                    ". No settlements will be merged.";
            return false;
        }

        /// <summary>
        /// An empty list gives a state that still holds its starting values; a null entry makes Add
        /// throw InvalidOperationException.
        /// </summary>
        public static SettlementCarryoverState Capture(IReadOnlyList<Settlement> settlements)
        {
            if (settlements == null)
            {
                throw new ArgumentNullException("settlements");
            }

            SettlementCarryoverState state = new SettlementCarryoverState();
            for (int settlementIndex = 0; settlementIndex < settlements.Count; settlementIndex++)
            {
                state.Add(settlements[settlementIndex]);
            }

            return state;
        }

        public void ApplyTo(Settlement settlement)
        {
            if (settlement == null)
            {
                throw new ArgumentNullException("settlement");
            }

            // Scalar fields are written first, then the recycling dictionaries are rewritten in
            // place.
            SetValue(s_foodDebtDuration, settlement, m_foodDebtDuration);
            SetValue(s_foodDebtPopDays, settlement, m_foodDebtPopDays);
            SetValue(s_workersWithheld, settlement, m_workersWithheld);
            // If nothing was captured, the starting value int.MaxValue is still present, and 99 is
            // written in its place.
            SetValue(s_monthsOfFood, settlement, m_monthsOfFood == int.MaxValue ? 99 : m_monthsOfFood);
            SetValue(s_foodHealthAccumulator, settlement, m_foodHealthAccumulator);
            SetValue(s_healthcareAccumulator, settlement, m_healthcareAccumulator);
            SetValue(s_wasteHealthAccumulator, settlement, m_wasteHealthAccumulator);

            // The target's existing dictionary object is cleared and refilled, not replaced.
            // Afterwards it holds exactly the captured sums, and any amount the target held
            // outside the capture is dropped.
            Dict<ProductProto, PartialQuantityLarge> buffers =
                GetValue<Dict<ProductProto, PartialQuantityLarge>>(s_recyclingBuffers, settlement);
            buffers.Clear();
            foreach (KeyValuePair<ProductProto, PartialQuantityLarge> item in m_recyclingByProduct)
            {
                buffers.Add(item.Key, item.Value);
            }

            // The cache dictionary is only cleared here and is never refilled.
            Dict<ProductProto, PartialQuantityLarge> cache =
                GetValue<Dict<ProductProto, PartialQuantityLarge>>(s_recyclingBuffersCache, settlement);
            cache.Clear();
        }

        /// <summary>
        /// Folds one settlement into the running totals; a null settlement throws before any total
        /// changes.
        /// </summary>
        private void Add(Settlement settlement)
        {
            if (settlement == null)
            {
                throw new InvalidOperationException("Settlement list contains a null value.");
            }

            Duration foodDebtDuration = GetValue<Duration>(s_foodDebtDuration, settlement);
            // A strictly larger duration replaces the kept one, so an equal duration leaves it as
            // it is.
            if (foodDebtDuration > m_foodDebtDuration)
            {
                m_foodDebtDuration = foodDebtDuration;
            }

            // The checked context makes an int overflow in these sums throw OverflowException
            // instead of wrapping around.
            m_foodDebtPopDays = checked(m_foodDebtPopDays + GetValue<int>(s_foodDebtPopDays, settlement));
            m_workersWithheld = checked(m_workersWithheld + GetValue<int>(s_workersWithheld, settlement));

            int monthsOfFood = GetValue<int>(s_monthsOfFood, settlement);
            m_monthsOfFood = Math.Min(m_monthsOfFood, monthsOfFood);

            // The Percent accumulators are summed with Percent's + operator.
            m_foodHealthAccumulator = m_foodHealthAccumulator + GetValue<Percent>(s_foodHealthAccumulator, settlement);
            m_healthcareAccumulator = m_healthcareAccumulator + GetValue<Percent>(s_healthcareAccumulator, settlement);
            m_wasteHealthAccumulator = m_wasteHealthAccumulator + GetValue<Percent>(s_wasteHealthAccumulator, settlement);

            Dict<ProductProto, PartialQuantityLarge> buffers =
                GetValue<Dict<ProductProto, PartialQuantityLarge>>(s_recyclingBuffers, settlement);
            // A product found in several settlements has its quantities added; for example, 2 in
            // one settlement and 3 in another give 5.
            foreach (KeyValuePair<ProductProto, PartialQuantityLarge> item in buffers)
            {
                PartialQuantityLarge current;
                if (m_recyclingByProduct.TryGetValue(item.Key, out current))
                {
                    m_recyclingByProduct[item.Key] = current + item.Value;
                }
                else
                {
                    m_recyclingByProduct.Add(item.Key, item.Value);
                }
            }
        }

        private static FieldInfo FindField(string name)
        {
            return typeof(Settlement).GetField(name, InstanceFieldFlags);
        }

        /// <summary>
        /// Unboxes the field value to T, so T must match the field's actual type or the cast throws
        /// InvalidCastException.
        /// </summary>
        private static T GetValue<T>(FieldInfo field, Settlement settlement)
        {
            return (T)field.GetValue(settlement);
        }

        private static void SetValue<T>(FieldInfo field, Settlement settlement, T value)
        {
            field.SetValue(settlement, value);
        }

        /// <summary>
        /// Appends the description only when the field lookup returned null.
        /// </summary>
        private static void AddMissing(ICollection<string> missing, FieldInfo field, string description)
        {
            if (field == null)
            {
                missing.Add(description);
            }
        }
    }
}
