/*
 * Keeps all settlements merged into a single network. Start checks that SettlementCarryoverState
 * is supported, then subscribes non-saveable handlers to entity added, removed and upgraded
 * events, the new month event and the update-after-command-processing event. The entity and month
 * handlers only set flags; all merging happens in OnSafeUpdate. There, TryCoalesceSettlements
 * orders the settlements by their lowest square entity id and validates them. It may defer a merge
 * to the next month boundary; otherwise it merges each other settlement into the first, restores
 * the carried-over values and checks the result against a snapshot taken beforehand. Any exception
 * during that work stops all further processing for the session.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Simulation;

namespace COISkylines
{
    internal sealed class SettlementNetworkController : IDisposable
    {
        private readonly SettlementsManager m_settlementsManager;
        private readonly IEntitiesManager m_entitiesManager;
        private readonly ICalendar m_calendar;
        private readonly ISimLoopEvents m_simLoopEvents;
        private readonly Event<IStaticEntity> m_staticEntityAddedEvent;
        private readonly Event<IStaticEntity> m_staticEntityRemovedEvent;
        private readonly Event<IUpgradableEntity, IEntityProto> m_upgradeJustPerformedEvent;
        private readonly Event m_newMonthEvent;
        private readonly Event m_updateAfterCmdProcEvent;
        /// <summary>
        /// Set when a settlement square or town service changes, on Start, or when a month boundary
        /// ends a deferral; cleared when OnSafeUpdate takes on town work.
        /// </summary>
        private bool m_dirty;
        private bool m_disposed;
        /// <summary>
        /// Makes OnSafeUpdate return at once while a merge is in progress.
        /// </summary>
        private bool m_isMerging;
        /// <summary>
        /// Set by OnNewMonth only while a merge is deferred. It lets the next
        /// TryCoalesceSettlements skip the monthly history check, and it is cleared after a
        /// successful merge.
        /// </summary>
        private bool m_monthBoundaryReachedForPendingMerge;
        private bool m_subscribed;
        /// <summary>
        /// While true, OnSafeUpdate treats a set m_dirty as having no town work, so merging waits
        /// for OnNewMonth.
        /// </summary>
        private bool m_waitingForMonthBoundary;
        /// <summary>
        /// Cleared for good by a failed support check, a failed precondition check or any exception
        /// in OnSafeUpdate; after that OnSafeUpdate does nothing.
        /// </summary>
        private bool m_runtimeSupported = true;

        /// <summary>
        /// Besides null checks, each of the five events must be a concrete Mafi Event of the
        /// matching type, because Start and Dispose call AddNonSaveable and RemoveNonSaveable on
        /// those concrete types; otherwise InvalidOperationException is thrown.
        /// </summary>
        public SettlementNetworkController(
            SettlementsManager settlementsManager,
            IEntitiesManager entitiesManager,
            ICalendar calendar,
            ISimLoopEvents simLoopEvents)
        {
            m_settlementsManager = settlementsManager ?? throw new ArgumentNullException("settlementsManager");
            m_entitiesManager = entitiesManager ?? throw new ArgumentNullException("entitiesManager");
            m_calendar = calendar ?? throw new ArgumentNullException("calendar");
            m_simLoopEvents = simLoopEvents ?? throw new ArgumentNullException("simLoopEvents");

            m_staticEntityAddedEvent = m_entitiesManager.StaticEntityAdded as Event<IStaticEntity>
                ?? throw new InvalidOperationException("StaticEntityAdded is not backed by Mafi.Event.");
            m_staticEntityRemovedEvent = m_entitiesManager.StaticEntityRemoved as Event<IStaticEntity>
                ?? throw new InvalidOperationException("StaticEntityRemoved is not backed by Mafi.Event.");
            m_upgradeJustPerformedEvent = m_entitiesManager.OnUpgradeJustPerformed as Event<IUpgradableEntity, IEntityProto>
                ?? throw new InvalidOperationException("OnUpgradeJustPerformed is not backed by Mafi.Event.");
            m_newMonthEvent = m_calendar.NewMonth as Event
                ?? throw new InvalidOperationException("NewMonth is not backed by Mafi.Event.");
            m_updateAfterCmdProcEvent = m_simLoopEvents.UpdateAfterCmdProc as Event
                ?? throw new InvalidOperationException("UpdateAfterCmdProc is not backed by Mafi.Event.");
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose. When the carryover fields are missing, it
        /// logs the error and returns without subscribing, so no handler ever runs.
        /// </summary>
        public void Start(bool gameWasLoaded)
        {
            ThrowIfDisposed();

            string error;
            if (!SettlementCarryoverState.IsSupported(out error))
            {
                m_runtimeSupported = false;
                ModLog.Error(error);
                return;
            }

            m_staticEntityAddedEvent.AddNonSaveable(this, OnStaticEntityAdded);
            m_staticEntityRemovedEvent.AddNonSaveable(this, OnStaticEntityRemoved);
            m_upgradeJustPerformedEvent.AddNonSaveable(this, OnUpgradeJustPerformed);
            m_newMonthEvent.AddNonSaveable(this, OnNewMonth);
            m_updateAfterCmdProcEvent.AddNonSaveable(this, OnSafeUpdate);
            m_subscribed = true;
            // Marking the controller dirty makes the first update after Start try to merge
            // settlements that already exist.
            m_dirty = true;
        }

        /// <summary>
        /// A second call returns at once. Handlers are removed only if Start added them, and a
        /// later Start throws.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            if (m_subscribed)
            {
                m_staticEntityAddedEvent.RemoveNonSaveable(this, OnStaticEntityAdded);
                m_staticEntityRemovedEvent.RemoveNonSaveable(this, OnStaticEntityRemoved);
                m_upgradeJustPerformedEvent.RemoveNonSaveable(this, OnUpgradeJustPerformed);
                m_newMonthEvent.RemoveNonSaveable(this, OnNewMonth);
                m_updateAfterCmdProcEvent.RemoveNonSaveable(this, OnSafeUpdate);
                m_subscribed = false;
            }

            m_dirty = false;
            m_disposed = true;
        }

        /// <summary>
        /// A new square module refreshes the detached town service target and marks town work. Any
        /// other entity marks town work only when IsTownService accepts it.
        /// </summary>
        private void OnStaticEntityAdded(IStaticEntity entity)
        {
            if (entity is ISettlementSquareModule)
            {
                DetachedTownServiceRegistration.RefreshTargetSettlement();
                m_dirty = true;
                return;
            }

            if (DetachedTownServiceRegistration.IsTownService(entity))
            {
                m_dirty = true;
            }
        }

        /// <summary>
        /// Only square module removals matter here; removals of other entities are ignored.
        /// </summary>
        private void OnStaticEntityRemoved(IStaticEntity entity)
        {
            if (entity is ISettlementSquareModule)
            {
                DetachedTownServiceRegistration.RefreshTargetSettlement();
                m_dirty = true;
            }
        }

        /// <summary>
        /// Only flags decoration influence as dirty; OnSafeUpdate sees this through IsDirty and
        /// reconciles it.
        /// </summary>
        private void OnUpgradeJustPerformed(IUpgradableEntity entity, IEntityProto previousProto)
        {
            if (entity is ISettlementSquareModule)
            {
                DetachedDecorationInfluence.MarkDirty();
            }
        }

        /// <summary>
        /// Does nothing unless a merge was deferred; in that case it turns the wait into pending
        /// town work with the history check waived.
        /// </summary>
        private void OnNewMonth()
        {
            if (!m_waitingForMonthBoundary)
            {
                return;
            }

            m_waitingForMonthBoundary = false;
            m_monthBoundaryReachedForPendingMerge = true;
            m_dirty = true;
        }

        /// <summary>
        /// Town work needs m_dirty and no pending month wait, while decoration work depends only on
        /// its own dirty flag, so either can run without the other.
        /// </summary>
        private void OnSafeUpdate()
        {
            if (!m_runtimeSupported || m_disposed || m_isMerging)
            {
                return;
            }

            bool hasTownWork = m_dirty && !m_waitingForMonthBoundary;
            bool hasDecorationWork = DetachedDecorationInfluence.IsDirty;
            if (!hasTownWork && !hasDecorationWork)
            {
                return;
            }

            try
            {
                if (hasTownWork)
                {
                    // Cleared before merging, so a dirty mark raised by handlers during the merge
                    // or reconciliation stays set and causes another pass on a later update.
                    m_dirty = false;
                    TryCoalesceSettlements();
                    DetachedTownServiceRegistration.ReconcileAll();
                }

                if (hasDecorationWork)
                {
                    DetachedDecorationInfluence.ReconcileIfDirty();
                }
            }
            catch (Exception exception)
            {
                // Any exception from merging, validation or reconciliation stops all further town
                // and decoration work for the session; completed changes are not undone.
                m_runtimeSupported = false;
                ModLog.Exception(exception, "Settlement merge failed. Further automatic merges are disabled for this game session.");
            }
        }

        private void TryCoalesceSettlements()
        {
            // Steps are: order, validate, maybe defer, snapshot and capture, merge, restore
            // carryover, recalculate, then verify.
            List<Settlement> settlements = GetSettlementsInStableOrder();
            // Zero or one settlement needs no merge, so a pending month boundary flag is kept for
            // later.
            if (settlements.Count <= 1)
            {
                return;
            }

            string error;
            if (!ValidatePreconditions(settlements, out error))
            {
                m_runtimeSupported = false;
                ModLog.Error("Pre-merge validation failed: " + error + ". No settlement was changed.");
                return;
            }

            // The target is the settlement owning the lowest square entity id, so the same
            // settlement is chosen each time for the same entities.
            Settlement target = settlements[0];

            // Deferral happens when any settlement other than the target has daily records in a
            // need or in food data. For example, with three settlements where the second has a
            // need holding 2 records, the merge waits until OnNewMonth sets the boundary flag.
            if (!m_monthBoundaryReachedForPendingMerge && SecondarySettlementsHaveMonthlyHistory(settlements))
            {
                m_waitingForMonthBoundary = true;
                ModLog.Warning(
                    "Found " + settlements.Count + " mature settlement networks with active monthly history. " +
                    "Their first merge is deferred until the next in-game month boundary to preserve health and Unity.");
                return;
            }

            // Both captures run before any MergeIn call, since merging changes the values being
            // recorded.
            SettlementNetworkSnapshot before = SettlementNetworkSnapshot.Capture(settlements);
            SettlementCarryoverState carryover = SettlementCarryoverState.Capture(settlements);

            // The finally block clears m_isMerging even when MergeIn throws; the exception still
            // reaches the catch in OnSafeUpdate.
            m_isMerging = true;
            try
            {
                for (int settlementIndex = 1; settlementIndex < settlements.Count; settlementIndex++)
                {
                    target.MergeIn(settlements[settlementIndex]);
                }

                // Carryover is applied after every MergeIn call, so its values overwrite whatever
                // merging left on the target before the manager recalculates.
                carryover.ApplyTo(target);
                m_settlementsManager.RecalculateValues();
                m_settlementsManager.UpdateWithheldWorkers();
            }
            finally
            {
                m_isMerging = false;
            }

            // The checks after the merge throw instead of returning, which makes OnSafeUpdate stop
            // further merges; the merge itself stays in place.
            List<Settlement> afterSettlements = GetSettlementsInStableOrder();
            SettlementNetworkSnapshot after = SettlementNetworkSnapshot.Capture(afterSettlements);
            if (afterSettlements.Count != 1)
            {
                throw new InvalidOperationException("Expected exactly one settlement after merge, found " + afterSettlements.Count + ".");
            }

            string totalError;
            if (!before.HasSameGameplayTotalsAs(after, out totalError))
            {
                throw new InvalidOperationException("Post-merge totals do not match: " + totalError + ".");
            }

            string referenceError;
            if (!ValidateSingleNetwork(afterSettlements[0], out referenceError))
            {
                throw new InvalidOperationException("Post-merge reference validation failed: " + referenceError);
            }

            // Reset only after every check passes; a throw above leaves it set, but processing is
            // already stopped by then.
            m_monthBoundaryReachedForPendingMerge = false;
        }

        private List<Settlement> GetSettlementsInStableOrder()
        {
            // Sorting a copy leaves the manager's own collection order untouched.
            List<Settlement> settlements = new List<Settlement>(m_settlementsManager.Settlements);
            settlements.Sort(CompareSettlements);
            return settlements;
        }

        /// <summary>
        /// Ties compare equal, and List.Sort is not stable, so the order of tied settlements is not
        /// fixed.
        /// </summary>
        private static int CompareSettlements(Settlement left, Settlement right)
        {
            return GetLowestSquareEntityId(left).CompareTo(GetLowestSquareEntityId(right));
        }

        /// <summary>
        /// Null squares are skipped; a settlement with no non-null square gets int.MaxValue and
        /// sorts last.
        /// </summary>
        private static int GetLowestSquareEntityId(Settlement settlement)
        {
            int lowest = int.MaxValue;
            foreach (ISettlementSquareModule square in settlement.SquareModules)
            {
                if (square != null)
                {
                    lowest = Math.Min(lowest, square.Id.Value);
                }
            }

            return lowest;
        }

        /// <summary>
        /// Starts at index 1, so the target's own history never causes a deferral.
        /// </summary>
        private static bool SecondarySettlementsHaveMonthlyHistory(IReadOnlyList<Settlement> settlements)
        {
            for (int settlementIndex = 1; settlementIndex < settlements.Count; settlementIndex++)
            {
                Settlement settlement = settlements[settlementIndex];
                foreach (PopNeed need in settlement.AllNeeds)
                {
                    if (need.DailyRecords.Count > 0)
                    {
                        return true;
                    }
                }

                foreach (Settlement.FoodData food in settlement.FoodTypesMap.Values)
                {
                    if (food.DailyRecords.Count > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns at the first failure with a message. The checks are: at least one settlement, no
        /// null settlement, and at least one square each. Square ids must be unique across all
        /// settlements, and squares, services, food modules and hospitals must point back to their
        /// owner. Service ids must be unique, and every settlement must have the same need
        /// prototypes as the first.
        /// </summary>
        private static bool ValidatePreconditions(IReadOnlyList<Settlement> settlements, out string error)
        {
            if (settlements.Count == 0)
            {
                error = "no settlements were provided";
                return false;
            }

            HashSet<int> squareEntities = new HashSet<int>();
            HashSet<int> serviceEntities = new HashSet<int>();

            for (int settlementIndex = 0; settlementIndex < settlements.Count; settlementIndex++)
            {
                Settlement settlement = settlements[settlementIndex];
                if (settlement == null)
                {
                    error = "settlement " + settlementIndex + " is null";
                    return false;
                }

                if (settlement.SquareModules.Count == 0)
                {
                    error = "settlement " + settlementIndex + " has no square modules";
                    return false;
                }

                foreach (ISettlementSquareModule square in settlement.SquareModules)
                {
                    // The conversion keeps the reference, so entity is null only when the square
                    // entry itself is null.
                    IEntity entity = square;
                    if (entity == null)
                    {
                        error = "a square module is not an IEntity";
                        return false;
                    }

                    if (!squareEntities.Add(entity.Id.Value))
                    {
                        error = "square entity " + entity.Id.Value + " appears in more than one settlement";
                        return false;
                    }

                    if (!square.Settlement.HasValue || square.Settlement.Value != settlement)
                    {
                        error = "square entity " + entity.Id.Value + " points to a different settlement";
                        return false;
                    }
                }

                foreach (PopNeed need in settlement.AllNeeds)
                {
                    foreach (ISettlementServiceModule service in need.ModulesProvidingTheNeed)
                    {
                        IEntity entity = service;
                        if (entity == null)
                        {
                            error = "a service module is not an IEntity";
                            return false;
                        }

                        // The set spans all needs of all settlements, so a service module listed
                        // under two needs also fails here.
                        if (!serviceEntities.Add(entity.Id.Value))
                        {
                            error = "service entity " + entity.Id.Value + " appears more than once";
                            return false;
                        }

                        if (!ServicePointsToSettlement(service, settlement))
                        {
                            error = "service entity " + entity.Id.Value + " points to a different settlement";
                            return false;
                        }
                    }
                }

                foreach (SettlementFoodModule food in settlement.AllFoodModules)
                {
                    if (food.Settlement != settlement)
                    {
                        error = "food module " + food.Id.Value + " points to a different settlement";
                        return false;
                    }
                }

                foreach (Hospital hospital in settlement.AllHospitals)
                {
                    if (!hospital.Settlement.HasValue || hospital.Settlement.Value != settlement)
                    {
                        error = "hospital " + hospital.Id.Value + " points to a different settlement";
                        return false;
                    }
                }
            }

            Settlement first = settlements[0];
            for (int settlementIndex = 1; settlementIndex < settlements.Count; settlementIndex++)
            {
                if (!HaveMatchingNeeds(first, settlements[settlementIndex]))
                {
                    error = "settlements do not contain identical need prototypes";
                    return false;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Recognises three concrete module types, and any other implementation returns false. The
        /// standard service exposes an optional settlement that must have a value, while the other
        /// two are compared directly.
        /// </summary>
        private static bool ServicePointsToSettlement(ISettlementServiceModule module, Settlement settlement)
        {
            SettlementServiceModule standardService = module as SettlementServiceModule;
            if (standardService != null)
            {
                return standardService.Settlement.HasValue && standardService.Settlement.Value == settlement;
            }

            SettlementIspModule ispService = module as SettlementIspModule;
            if (ispService != null)
            {
                return ispService.Settlement == settlement;
            }

            SettlementTransformer waterTransformer = module as SettlementTransformer;
            return waterTransformer != null && waterTransformer.Settlement == settlement;
        }

        /// <summary>
        /// Compares by count plus containment of each right-hand proto. For example, left {A, B}
        /// and right {B, A} match, while left {A, B} and right {A, C} fail at C. Left {A, A, B} and
        /// right {A, B, B} also match, since both counts are 3.
        /// </summary>
        private static bool HaveMatchingNeeds(Settlement left, Settlement right)
        {
            int leftCount = 0;
            foreach (PopNeed unused in left.AllNeeds)
            {
                leftCount++;
            }

            int rightCount = 0;
            foreach (PopNeed rightNeed in right.AllNeeds)
            {
                rightCount++;
                bool found = false;
                foreach (PopNeed leftNeed in left.AllNeeds)
                {
                    if (leftNeed.Proto == rightNeed.Proto)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return false;
                }
            }

            return leftCount == rightCount;
        }

        /// <summary>
        /// Reuses the precondition checks on a one-element list, where the need comparison has
        /// nothing to compare.
        /// </summary>
        private static bool ValidateSingleNetwork(Settlement settlement, out string error)
        {
            List<Settlement> settlements = new List<Settlement> { settlement };
            if (!ValidatePreconditions(settlements, out error))
            {
                return false;
            }

            error = null;
            return true;
        }

        private void ThrowIfDisposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
