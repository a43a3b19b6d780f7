// Does the game's part: starts the mod in the stand-in game, places two housing blocks apart and a town
// service away from any slot, runs one update, prints the settlements and leaves the game.
using System;
using System.Linq;
using COISkylines;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities.Static;

StandInGame game = new StandInGame();
game.LoadMod(new SettlementAnarchyMod(), false);
StaticEntity west = game.Place(SettlementProtos.Housing, new Tile2i(0, 0));
StaticEntity east = game.Place(SettlementProtos.Housing, new Tile2i(50, 0));
game.SetResidents(west, 60);
game.SetResidents(east, 80);
SettlementServiceModule market = (SettlementServiceModule)game.Place(SettlementProtos.Market, new Tile2i(25, 40));

Print("Before the update:");
game.Update();
Print("After the update:");
Console.WriteLine("The market joined the settlement of block " + FirstBlock(market.Settlement.Value) + ".");
game.Leave();
foreach (string entry in Log.Entries) {
    Console.WriteLine("Log: " + entry);
}

void Print(string heading) {
    Console.WriteLine(heading);
    foreach (Settlement settlement in game.SettlementsManager.Settlements) {
        Console.WriteLine("  settlement of block " + FirstBlock(settlement) + ": residents " + settlement.Population +
            ", capacity " + settlement.TotalHousingCapacity + ", blocks " + settlement.SquareModules.Count +
            ", services " + settlement.AllNeeds.Sum(need => need.ModulesProvidingTheNeed.Count));
    }
}

static int FirstBlock(Settlement settlement) {
    return settlement.SquareModules.Min(square => square.Id.Value);
}
