// Stand-in for the host game itself: builds its services and validators, loads a mod and offers the
// player's and the game loop's actions. It renders nothing and simulates nothing else.
using System;
using System.Collections.Generic;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Entities.Validators;
using Mafi.Core.Mods;
using Mafi.Core.Simulation;
using Mafi.Unity;
using Mafi.Unity.InputControl;

namespace Mafi.Core {
    public sealed class StandInGame : IEntitiesManager, ICalendar, ISimLoopEvents {
        internal readonly Event<IStaticEntity> StaticEntityAddedEvent = new Event<IStaticEntity>();
        internal readonly Event<IStaticEntity> StaticEntityRemovedEvent = new Event<IStaticEntity>();
        internal readonly Event<IUpgradableEntity> UpgradeToBePerformedEvent = new Event<IUpgradableEntity>();
        internal readonly Event<IUpgradableEntity, IEntityProto> UpgradeJustPerformedEvent = new Event<IUpgradableEntity, IEntityProto>();
        private readonly Event m_newMonthEvent = new Event();
        private readonly Event m_updateAfterCmdProcEvent = new Event();
        private readonly List<StaticEntity> m_entities = new List<StaticEntity>();
        private readonly DependencyResolver m_resolver = new DependencyResolver();
        private readonly SettlementSquareSlotBasedValidator m_squareValidator;
        private readonly SettlementModulesSlotBasedValidator m_modulesValidator;
        private IMod m_mod;
        private int m_lastEntityId;

        public StandInGame() {
            ShortcutsStorage = new ShortcutsStorage(Shortcuts);
            m_squareValidator = new SettlementSquareSlotBasedValidator(this);
            m_modulesValidator = new SettlementModulesSlotBasedValidator(this);
            m_resolver.Register(SettlementsManager);
            m_resolver.Register<IEntitiesManager>(this);
            m_resolver.Register<ICalendar>(this);
            m_resolver.Register<ISimLoopEvents>(this);
        }

        public SettlementsManager SettlementsManager { get; } = new SettlementsManager();
        public AssetsDb Assets { get; } = new AssetsDb();
        public ShortcutsMap Shortcuts { get; } = new ShortcutsMap();
        public ShortcutsStorage ShortcutsStorage { get; }
        public IReadOnlyList<StaticEntity> Entities => m_entities;
        public IEvent<IStaticEntity> StaticEntityAdded => StaticEntityAddedEvent;
        public IEvent<IStaticEntity> StaticEntityRemoved => StaticEntityRemovedEvent;
        public IEvent<IUpgradableEntity, IEntityProto> OnUpgradeJustPerformed => UpgradeJustPerformedEvent;
        public IEvent NewMonth => m_newMonthEvent;
        public IEvent UpdateAfterCmdProc => m_updateAfterCmdProcEvent;

        public void LoadMod(IMod mod, bool gameWasLoaded) {
            m_mod = mod;
            mod.Initialize(m_resolver, gameWasLoaded);
        }

        /// <summary>
        /// Returns the new building, or null when the placement is refused.
        /// </summary>
        public StaticEntity Place(EntityProto proto, Tile2i position) {
            if (!m_modulesValidator.CanAdd(new LayoutEntityAddRequest(proto, position)).IsSuccess) {
                return null;
            }
            StaticEntity entity = (StaticEntity)Activator.CreateInstance(proto.EntityType);
            entity.Id = new EntityId(++m_lastEntityId);
            entity.Prototype = proto;
            entity.Position = position;
            m_entities.Add(entity);
            StaticEntityAddedEvent.Invoke(entity);
            return entity;
        }

        /// <summary>
        /// A City Block goes only when the removal rule allows it; a settlement left with no block
        /// is gone too.
        /// </summary>
        public EntityValidationResult Remove(StaticEntity entity) {
            EntityValidationResult result = entity is ISettlementSquareModule square
                ? m_squareValidator.CanRemove(square, EntityRemoveReason.Remove)
                : EntityValidationResult.Success;
            if (!result.IsSuccess) {
                return result;
            }
            m_entities.Remove(entity);
            entity.IsDestroyed = true;
            Settlement settlement = ((SettlementModule)entity).Owner;
            settlement?.RemoveModule(entity);
            if (settlement != null && settlement.SquareModules.Count == 0) {
                SettlementsManager.Remove(settlement);
            }
            StaticEntityRemovedEvent.Invoke(entity);
            return result;
        }

        public void Upgrade(StaticEntity entity) {
            EntityProto previousProto = entity.Prototype;
            UpgradeToBePerformedEvent.Invoke(entity);
            entity.Prototype = previousProto.Upgrade;
            UpgradeJustPerformedEvent.Invoke(entity, previousProto);
        }

        public void SetResidents(StaticEntity housing, int residents) {
            ((SettlementHousingModule)housing).Residents = residents;
        }

        public void AddDailyRecord(PopNeed need, Percent satisfaction) { need.DailyRecords.Add(satisfaction); }

        public void AddNeedProto(PopNeedProto proto) { SettlementsManager.NeedProtos.Add(proto); }

        public void Update() { m_updateAfterCmdProcEvent.Invoke(); }

        public void StartNewMonth() { m_newMonthEvent.Invoke(); }

        public void Leave() {
            m_mod?.Dispose();
            m_mod = null;
        }
    }
}
