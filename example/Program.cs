// Plays the controller's part: creates the driver through its entry point and drives it with typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using GenericUITileV2;

internal static class Program
{
	/// <summary>
	/// Printed for any line that matches no branch below: an empty line, an unknown verb, "get"
	/// without exactly one id, or "do" without a command id.
	/// </summary>
	private const string Usage = "usage: config Id=Value ... | get <propertyId> | do <commandId> [name=value ...] | list | delete | quit";

	private static void Main(string[] args)
	{
		// The first argument is the data directory, which defaults to a Data folder beside the
		// executable; the second is the driver id, which defaults to "example".
		string dataDir = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Data");
		string driverId = args.Length > 1 ? args[1] : "example";
		DriverController controller = new GenericUITileV2EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(driverId, dataDir));
		ReflectedAttributeDriverEntity entity = controller.Entity;
		// These handlers are attached only after the controller exists, so any notification sent
		// while it is being created is not printed.
		entity.PropertiesChanged += changes =>
		{
			foreach (KeyValuePair<string, DriverEntityValue> change in changes)
				Console.WriteLine("changed " + change.Key + " = " + change.Value);
		};
		entity.EventRaised += raised => Console.WriteLine("event " + raised.Id);
		entity.DefinitionChanged += () => Console.WriteLine("definition changed");

		string line;
		// The loop ends when input runs out (ReadLine gives null) or on "quit", and neither
		// disposes the controller; only "delete" does.
		while ((line = Console.ReadLine()) != null)
		{
			// RemoveEmptyEntries keeps repeated spaces from producing empty words; a blank line
			// gives verb "" and falls through to the usage text.
			string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string verb = words.Length > 0 ? words[0] : "";
			if (verb == "quit")
				return;
			if (verb == "delete")
			{
				controller.Dispose();
				return;
			}
			if (verb == "config")
			{
				ConfigurationItemErrors errors = controller.ApplyConfiguration(Values(words.Skip(1)));
				// A null result means no errors were reported, so nothing is printed.
				if (errors != null)
				{
					foreach (KeyValuePair<string, string> error in errors)
						Console.WriteLine("error " + error.Key + ": " + error.Value);
				}
			}
			else if (verb == "get" && words.Length == 2)
			{
				DriverEntityValue? value = entity.GetPropertyValue(words[1]);
				// A null value means the entity has no property under that id.
				Console.WriteLine(value.HasValue ? value.Value.ToString() : "no property " + words[1]);
			}
			else if (verb == "do" && words.Length >= 2)
			{
				IDriverEntityCommand command = entity.GetCommand(words[1]);
				// An unknown id produces a local error result instead of a call, and a null result
				// from Execute counts as "ok" on the next line.
				DriverEntityCommandResult result = command == null ? new DriverEntityCommandResult(true, "no command " + words[1])
					: command.Execute(Values(words.Skip(2)));
				Console.WriteLine(result != null && result.IsError ? "error: " + result.Message : "ok");
			}
			else if (verb == "list")
			{
				foreach (KeyValuePair<string, IDriverEntityCommand> command in entity.Commands)
				{
					DriverEntityCommandDefinition definition = command.Value.Definition;
					// A command without a definition is listed by its id alone.
					Console.WriteLine("command " + command.Key + (definition == null ? ""
						: ": " + definition.FriendlyName.Text + " (" + string.Join(", ", definition.Parameters.Keys) + ")"));
				}
				foreach (KeyValuePair<string, ManuallyRaisedEventInstance> raisable in entity.Events)
					Console.WriteLine("event " + raisable.Key + ": " + raisable.Value.Definition.FriendlyName.Text);
			}
			else
			{
				Console.WriteLine(Usage);
			}
		}
	}

	// "true" and "false" become booleans, anything else a string.
	private static Dictionary<string, DriverEntityValue> Values(IEnumerable<string> pairs)
	{
		Dictionary<string, DriverEntityValue> values = new Dictionary<string, DriverEntityValue>();
		foreach (string pair in pairs)
		{
			// Only the first '=' splits, so "a=b=c" gives name "a" and text "b=c"; a word with no
			// '=' gives its whole text as the name with text "".
			int split = pair.IndexOf('=');
			string name = split < 0 ? pair : pair.Substring(0, split);
			string text = split < 0 ? "" : pair.Substring(split + 1);
			// Only the exact lowercase words become booleans, so "True" stays a string; a repeated
			// name keeps its last value.
			values[name] = text == "true" || text == "false" ? new DriverEntityValue(text == "true") : new DriverEntityValue(text);
		}
		return values;
	}
}
