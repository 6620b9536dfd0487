/*
 * Registers a mod toolbar category and five subcategories under it in the prototype database,
 * adding each one only if its ID is not already there. Callers ask GetSubCategory for one of the
 * subcategory IDs. It first runs the creation step, which is safe to repeat, so calls from several
 * registration paths still leave one proto per ID. It then hands the ID back unchanged.
 */
using Mafi;
using Mafi.Base;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Entities.Static.Layout;

namespace RecipesPP;

/// <summary>
/// Helper for subcategory API: add our own category and subcategories under it.
/// </summary>
public static class BradelinCategoryHelper
{
	/// <summary>
	/// This is the parent category. The five IDs below are registered as its children.
	/// </summary>
	public static readonly Proto.ID BradelinCategoryId = new Proto.ID("BradelinPP_Toolbar");
	public static readonly Proto.ID PowerSubId = new Proto.ID("BradelinPP_Power");
	public static readonly Proto.ID StorageSubId = new Proto.ID("BradelinPP_Storage");
	public static readonly Proto.ID MachinesSubId = new Proto.ID("BradelinPP_Machines");
	public static readonly Proto.ID TransportSubId = new Proto.ID("BradelinPP_Transport");
	public static readonly Proto.ID OtherSubId = new Proto.ID("BradelinPP_Other");

	/// <summary>
	/// Makes sure the category and its subcategories exist and returns the given subcategory ID.
	/// </summary>
	public static Proto.ID GetSubCategory(ProtoRegistrator registrator, Proto.ID subId)
	{
		// This runs on every call. Because of the TryGetProto checks, later calls add nothing, and
		// the returned ID names a category that exists in the database.
		EnsureCreated(registrator);
		return subId;
	}

	private static void EnsureCreated(ProtoRegistrator registrator)
	{
		ProtosDb db = registrator.PrototypesDb;
		var iconPath = "RecipesPP/BradelinPP.png";
		// mainCat ends up as either the newly added parent or the one already registered, so every
		// subcategory below attaches to the same proto.
		ToolbarCategoryProto mainCat;
		if (!db.TryGetProto<ToolbarCategoryProto>(BradelinCategoryId, out ToolbarCategoryProto main))
		{
			mainCat = db.Add(new ToolbarCategoryProto(
				BradelinCategoryId,
				Proto.CreateStr(BradelinCategoryId, "Bradelin++", null, "toolbar category for Bradelin++ mod buildings"),
				125f,
				iconPath,
				false,
				"",
				AllSubcategoryPolicy.EnabledAndDefault,
				null,
				null));
		}
		else
		{
			mainCat = main;
		}
		// The order values 0 to 4 set how the subcategories are sorted. Each check stands alone,
		// so a subcategory that is missing is still added even when the others already exist.
		if (!db.TryGetProto<ToolbarCategoryProto>(PowerSubId, out _))
			db.Add(new ToolbarCategoryProto(PowerSubId, Proto.CreateStr(PowerSubId, ModTranslation.Get("Power"), null, ""), 0f, iconPath, false, "", null, null, mainCat));
		if (!db.TryGetProto<ToolbarCategoryProto>(StorageSubId, out _))
			db.Add(new ToolbarCategoryProto(StorageSubId, Proto.CreateStr(StorageSubId, ModTranslation.Get("Storage"), null, ""), 1f, iconPath, false, "", null, null, mainCat));
		if (!db.TryGetProto<ToolbarCategoryProto>(MachinesSubId, out _))
			db.Add(new ToolbarCategoryProto(MachinesSubId, Proto.CreateStr(MachinesSubId, ModTranslation.Get("Machines"), null, ""), 2f, iconPath, false, "", null, null, mainCat));
        if (!db.TryGetProto<ToolbarCategoryProto>(TransportSubId, out _))
            db.Add(new ToolbarCategoryProto(TransportSubId, Proto.CreateStr(TransportSubId, ModTranslation.Get("Transport"), null, ""), 3f, iconPath, false, "", null, null, mainCat));
        if (!db.TryGetProto<ToolbarCategoryProto>(OtherSubId, out _))
            db.Add(new ToolbarCategoryProto(OtherSubId, Proto.CreateStr(OtherSubId, ModTranslation.Get("Other"), null, ""), 4f, iconPath, false, "", null, null, mainCat));

    }
}
