// The host's part: plays the game loading the mod. It registers the game's base protos, finds the
// mod's IMod class in the built RecipesPP.dll, creates it as the game does, calls its registration
// and then its initialisation for the saved game named on the command line, and lists the protos
// that the mod added.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

string saveName = args.Length > 0 ? args[0] : "New game";
var protosDb = new ProtosDb();
var registrator = new ProtoRegistrator(protosDb);
new BaseMod().RegisterPrototypes(registrator);
int baseCount = protosDb.All<Proto>().Count();

Assembly modAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RecipesPP.dll"));
Type modType = modAssembly.GetTypes().Single(t => typeof(IMod).IsAssignableFrom(t) && !t.IsAbstract);
var mod = (IMod)Activator.CreateInstance(modType);
mod.RegisterPrototypes(registrator);
mod.Initialize(new GameSession(saveName));

Console.WriteLine($"Loaded {modType.FullName} into the game \"{saveName}\".");
foreach (Proto proto in protosDb.All<Proto>().Skip(baseCount))
{
    Console.WriteLine($"{proto.GetType().Name,-22} {proto.Id.Value,-42} {proto.Strings.Name}");
}
