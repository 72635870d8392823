// Plays RimWorld's part for the mod, through the stand-in in stubs/: load the mod, start a game with the
// colonists named on the command line, let a few things happen between them, tick one day, then draw the
// relations tab. The log, the messages and the tab's text are printed.
using System;
using System.IO;
using System.Linq;
using RimRelations;
using RimWorld;
using UnityEngine;
using Verse;

string root = AppContext.BaseDirectory;
while (!File.Exists(Path.Combine(root, "About", "About.xml")))
{
    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new DirectoryNotFoundException("No mod folder above " + AppContext.BaseDirectory);
}
LoadedModManager.LoadMod(root, typeof(RimRelationsMod).Assembly);

Rand.Seed = 42;
Current.Game = new Game();
Map map = new Map(40, 40);
Current.Game.Maps.Add(map);
string[] names = args.Length > 0 ? args : new[] { "Alice", "Bob", "Cara" };
Pawn[] pawns = names.Select((name, index) => (Pawn)GenSpawn.Spawn(new Pawn(name), new IntVec3(10 + index * 2, 0, 10), map)).ToArray();
Pawn Colonist(int index) => pawns[index % pawns.Length];

Console.WriteLine("-- A day in the colony --");
DefDatabase<InteractionDef>.GetNamed("Chitchat").Worker.Interacted(Colonist(0), Colonist(1));
DefDatabase<InteractionDef>.GetNamed("DeepTalk").Worker.Interacted(Colonist(1), Colonist(2));
DefDatabase<InteractionDef>.GetNamed("Insult").Worker.Interacted(Colonist(2), Colonist(0));
TendUtility.DoTend(Colonist(0), Colonist(1));
Colonist(0).TakeDamage(new DamageInfo(6f, Colonist(2)));
Colonist(1).skills.GetSkill(DefDatabase<SkillDef>.GetNamed("Construction")).Learn(100f);
for (int tick = 0; tick < GenDate.TicksPerDay; tick++)
{
    Find.TickManager.DoSingleTick();
}

Console.WriteLine("-- Relations tab --");
MainTabWindow window = DefDatabase<MainButtonDef>.GetNamed("RR_Relations").TabWindow;
window.DoWindowContents(new Rect(0f, 0f, window.RequestedTabSize.x, window.RequestedTabSize.y));
