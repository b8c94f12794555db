/*
 * Uses xUnit to drive the GenericUITileV2 driver through its entry point, the way the controller
 * does, with the Data directory beside the test binaries. Each test uses its own driver id, so its
 * saved-state file under /nvram is kept apart from the others. The fields record every
 * PropertiesChanged, EventRaised and DefinitionChanged notification. xUnit builds a new instance
 * of the class for each test, so these records start empty. The helpers turn plain values into
 * entity values and look up commands and properties by id, so each test reads as a short sequence
 * of configure, run and check steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using GenericUITileV2;
using Xunit;

public class DriverTests
{
	private static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "Data");

	/// <summary>
	/// Holds one dictionary per notification, so changes sent in a single batch show up as one
	/// entry.
	/// </summary>
	private readonly List<Dictionary<string, DriverEntityValue>> _changes = new List<Dictionary<string, DriverEntityValue>>();
	private readonly List<string> _events = new List<string>();
	private int _definitionChanges;

	private static string StateFile(string driverId)
	{
		// Gives the absolute path where the tests expect the driver to save state; driver id
		// "persist" gives "/nvram/GenericUITileV2_persist_State.txt".
		return "/nvram/GenericUITileV2_" + driverId + "_State.txt";
	}

	// Creates the driver the way the controller does; fresh starts without a saved state.
	private DriverController Create(string driverId, bool fresh = true, string dataDir = null)
	{
		// Passing fresh=false keeps an existing file, which is how the restart test reads back a
		// state saved earlier.
		if (fresh && File.Exists(StateFile(driverId)))
			File.Delete(StateFile(driverId));
		DriverController controller = new GenericUITileV2EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(driverId, dataDir ?? DataDir));
		// The handlers are attached after creation, so nothing sent during creation is recorded.
		controller.Entity.PropertiesChanged += changes => _changes.Add(changes);
		controller.Entity.EventRaised += raised => _events.Add(raised.Id);
		controller.Entity.DefinitionChanged += () => _definitionChanges++;
		return controller;
	}

	private static string Get(DriverController controller, string id)
	{
		DriverEntityValue? value = controller.Entity.GetPropertyValue(id);
		return value.HasValue ? value.Value.ToString() : null;
	}

	private static DriverEntityValue Value(object value)
	{
		// A bool becomes a boolean value and anything else goes through a string cast, so a null
		// becomes a string value and any other type throws InvalidCastException.
		return value is bool ? new DriverEntityValue((bool)value) : new DriverEntityValue((string)value);
	}

	private static DriverEntityCommandResult Do(DriverController controller, string id, string name = null, object value = null)
	{
		Dictionary<string, DriverEntityValue> args = new Dictionary<string, DriverEntityValue>();
		if (name != null)
			args[name] = Value(value);
		// Without a name the arguments are empty, which is how tests check a missing required
		// parameter; an unknown id gives null here and the test fails with NullReferenceException.
		return controller.Entity.GetCommand(id).Execute(args);
	}

	private static void Config(DriverController controller, string id, object value)
	{
		// Any errors returned by ApplyConfiguration are ignored; tests check the effects instead.
		controller.ApplyConfiguration(new Dictionary<string, DriverEntityValue> { { id, Value(value) } });
	}

	private static string Friendly(DriverController controller, string commandId)
	{
		// This throws if the command has no definition, so it is used only on commands expected to
		// carry a friendly name.
		return controller.Entity.Commands[commandId].Definition.FriendlyName.Text;
	}

	[Fact]
	public void LoadsShippedDataAndLoadsWithoutUiDefinition()
	{
		using (DriverController controller = Create("load"))
		{
			Assert.Equal("Off", Get(controller, "status"));
			Assert.Equal("Generic Device", Get(controller, "mainPageTitle"));
			// The file text is trimmed before the comparison, so leading or trailing whitespace in
			// the shipped file does not count.
			Assert.Equal(File.ReadAllText(Path.Combine(DataDir, "UiDefinition.xml")).Trim(), Get(controller, "extension:uiDefinition"));
		}

		// A temporary directory holding only Configuration.json checks that the driver still loads
		// when UiDefinition.xml is absent, with the property then missing.
		string bare = Directory.CreateTempSubdirectory().FullName;
		File.Copy(Path.Combine(DataDir, "Configuration.json"), Path.Combine(bare, "Configuration.json"));
		using (DriverController controller = Create("load-bare", true, bare))
		{
			Assert.Equal("Off", Get(controller, "status"));
			Assert.Null(controller.Entity.GetPropertyValue("extension:uiDefinition"));
		}
	}

	[Fact]
	public void ConfigureTileChangesTextsAndIconsAndNotifies()
	{
		using (DriverController controller = Create("configure"))
		{
			Config(controller, "MainPageTitle", "Lamp");
			Config(controller, "OffStatus", "Dark");
			Config(controller, "OffIcon", "icLampOff");
			Config(controller, "OnStatus", "Lit");
			// After this empty OnIcon, switching on still shows icGenericDeviceOn, so the test
			// expects an empty icon to fall back to the default.
			Config(controller, "OnIcon", "");
			Assert.Equal("Lamp", Get(controller, "mainPageTitle"));
			Assert.Equal("Dark", Get(controller, "status"));
			Assert.Equal("icLampOff", Get(controller, "icon"));
			Assert.Contains(_changes, c => c.ContainsKey("mainPageTitle") && c["icon"].ToString() == "icLampOff");

			Do(controller, "setStateOnOff", "state", true);
			Assert.Equal("Lit", Get(controller, "status"));
			Assert.Equal("icGenericDeviceOn", Get(controller, "icon"));
		}
	}

	[Fact]
	public void ShowInHomeFalseRewritesUiDefinition()
	{
		using (DriverController controller = Create("visibility"))
		{
			Config(controller, "ShowInHome", false);
			string xml = Get(controller, "extension:uiDefinition");
			// The rewritten XML must keep its declaration and change only the home-page flag; the
			// room-page flag stays "#true".
			Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
			Assert.Contains("showinhomepage=\"#false\"", xml);
			Assert.Contains("showinroompage=\"#true\"", xml);
			Assert.Contains(_changes, c => c.ContainsKey("extension:uiDefinition") && c["extension:uiDefinition"].ToString() == xml);
		}
	}

	[Fact]
	public void TileAndButtonPressesRaiseDeviceOnAndKeepState()
	{
		using (DriverController controller = Create("press"))
		{
			// Both presses go through extension:doCommand and must succeed without changing the
			// status, and each one raises deviceOn.
			Assert.False(Do(controller, "extension:doCommand", "command", "toggleTile").IsError);
			Assert.False(Do(controller, "extension:doCommand", "command", "toggleButton").IsError);
			Assert.Equal(new[] { "deviceOn", "deviceOn" }, _events);
			Assert.Equal("Off", Get(controller, "status"));
		}
	}

	[Fact]
	public void SetStateChangesStatusAndIconInOneBatch()
	{
		using (DriverController controller = Create("set-state"))
		{
			// Notifications from creation are cleared so that Assert.Single proves status and icon
			// arrive together in one dictionary.
			_changes.Clear();
			Do(controller, "setStateOnOff", "state", true);
			Assert.Single(_changes);
			Assert.Equal("On", _changes[0]["status"].ToString());
			Assert.Equal("icGenericDeviceOn", _changes[0]["icon"].ToString());

			Do(controller, "setStateToggle");
			Assert.Equal("Off", Get(controller, "status"));

			// Without the "state" argument the command reports an error and leaves the status as
			// it was.
			Assert.True(Do(controller, "setStateOnOff").IsError);
			Assert.Equal("Off", Get(controller, "status"));
		}
	}

	[Fact]
	public void TriggersRaiseEventsWithoutChangingState()
	{
		using (DriverController controller = Create("trigger"))
		{
			Do(controller, "triggerDeviceOnOff", "state", false);
			Do(controller, "setStateOnOff", "state", true);
			Do(controller, "triggerDeviceToggle");
			// The first deviceOff comes from the explicit false, the second from toggling while
			// the state is On; the status stays On because triggers do not change it.
			Assert.Equal(new[] { "deviceOff", "deviceOff" }, _events);
			Assert.Equal("On", Get(controller, "status"));
		}
	}

	[Fact]
	public void ProgrammablesAreNamedAfterTheTitle()
	{
		using (DriverController controller = Create("names"))
		{
			Assert.Equal("Generic Device Set State", Friendly(controller, "setStateOnOff"));
			Assert.Equal("Generic Device On", controller.Entity.Events["deviceOn"].Definition.FriendlyName.Text);

			Config(controller, "MainPageTitle", "Fan");
			// A single title change must produce exactly one definition change, after which
			// command and event names carry the new title.
			Assert.Equal(1, _definitionChanges);
			Assert.Equal("Fan Trigger Toggle", Friendly(controller, "triggerDeviceToggle"));
			Assert.Equal("Fan Off", controller.Entity.Events["deviceOff"].Definition.FriendlyName.Text);

			Config(controller, "MainPageTitle", "");
			// With an empty title the names fall back to the prefix "Device", and the commands
			// keep working.
			Assert.Equal("Device Set State Toggle", Friendly(controller, "setStateToggle"));
			Assert.False(Do(controller, "setStateOnOff", "state", true).IsError);
		}
	}

	[Fact]
	public void StateSurvivesRestartUnlessPersistenceIsOffAndIsDeletedOnDispose()
	{
		// The first controller is left undisposed because disposing deletes the state file, and
		// the second one has to read that file back; its handlers still feed the same lists.
		DriverController first = Create("persist");
		Do(first, "setStateOnOff", "state", true);

		using (DriverController controller = Create("persist", false))
		{
			Assert.Equal("On", Get(controller, "status"));

			// Turning persistence off removes the file and a later toggle does not recreate it;
			// turning it back on writes the file again at the next toggle.
			Config(controller, "PersistState", false);
			Assert.False(File.Exists(StateFile("persist")));
			Do(controller, "setStateToggle");
			Assert.False(File.Exists(StateFile("persist")));

			Config(controller, "PersistState", true);
			Do(controller, "setStateToggle");
			Assert.True(File.Exists(StateFile("persist")));
		}
		// Disposing the controller deletes the state file.
		Assert.False(File.Exists(StateFile("persist")));
	}

	[Fact]
	public void WrongKeyKeepsTrialAndExpiredTrialStopsTheDriver()
	{
		using (DriverController controller = Create("licence"))
		{
			// The test expects the driver to keep working in trial mode after a key it does not
			// accept.
			Config(controller, "LicenseKey", "AAAA-BBBB-CCCC-DDDD-EEEE-FFFF-GGGG-HHHH");
			Do(controller, "setStateOnOff", "state", true);
			Assert.Equal("On", Get(controller, "status"));

			// Runs the private OnTrialExpired handler by reflection with one null argument; if
			// that method is renamed, GetMethod gives null and the call throws.
			controller.Entity.GetType().GetMethod("OnTrialExpired", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller.Entity, new object[] { null });
			Assert.Equal("Unlicensed", Get(controller, "status"));
			Assert.Equal("icAlertRegular", Get(controller, "icon"));

			Do(controller, "setStateToggle");
			Do(controller, "triggerDeviceOnOff", "state", true);
			Do(controller, "extension:doCommand", "command", "toggleTile");
			Assert.Empty(_events);
			// The saved state is still "True" from before expiry, which shows the toggle after
			// expiry was not carried out.
			Assert.Equal("True", File.ReadAllText(StateFile("licence")));
		}
	}
}
