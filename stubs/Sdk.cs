// Stand-in for the controller's device-driver SDK (driver and entity areas), written from the driver's calls
// and from what the host's side (example/ and tests) needs to drive it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
	public class EntityPropertyAttribute : Attribute
	{
		public string Id { get; set; }
	}

	public class EntityPropertyMetadataAttribute : Attribute
	{
		public bool ExtensionUiProperty { get; set; }
	}

	public class EntityCommandAttribute : Attribute
	{
		public string Id { get; set; }
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	public interface IDriverEntityCommand
	{
		DriverEntityCommandDefinition Definition { get; }
		DriverEntityCommandResult Execute(IDictionary<string, DriverEntityValue> args);
	}

	public class DelegateCommandInstance : IDriverEntityCommand
	{
		public delegate void ExecuteMethod(string commandId, DelegateCommandInstance instance, IDictionary<string, DriverEntityValue> args,
			object typeLookup, Action<DriverEntityCommandResult> resultCallback);

		private readonly string _id;
		private readonly ExecuteMethod _execute;
		private readonly string[] _requiredParameters;

		public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
			ExecuteMethod execute, string[] requiredParameters)
		{
			_id = id;
			Definition = definition;
			_execute = execute;
			_requiredParameters = requiredParameters;
		}

		public DriverEntityCommandDefinition Definition { get; }

		public DriverEntityCommandResult Execute(IDictionary<string, DriverEntityValue> args)
		{
			foreach (string name in _requiredParameters)
			{
				if (!args.ContainsKey(name))
					return new DriverEntityCommandResult(true, "Missing required parameter '" + name + "'");
			}
			DriverEntityCommandResult result = null;
			try
			{
				_execute(_id, this, args, null, r => result = r);
			}
			catch (Exception e)
			{
				return new DriverEntityCommandResult(true, (e.InnerException ?? e).Message);
			}
			return result;
		}
	}

	// Built-in commands that run another command of the entity.
	public abstract class ExtensionCommandExecutor : IDriverEntityCommand
	{
		private readonly Func<string, IDriverEntityCommand> _getCommand;
		private readonly Logger _logger;

		protected ExtensionCommandExecutor(Func<string, IDriverEntityCommand> getCommand, Logger logger)
		{
			_getCommand = getCommand;
			_logger = logger;
		}

		public DriverEntityCommandDefinition Definition
		{
			get { return null; }
		}

		public abstract DriverEntityCommandResult Execute(IDictionary<string, DriverEntityValue> args);

		protected static string Text(IDictionary<string, DriverEntityValue> args, string name)
		{
			DriverEntityValue value;
			return args.TryGetValue(name, out value) ? value.ToString() : null;
		}

		protected DriverEntityCommandResult Run(string id, IDictionary<string, DriverEntityValue> args)
		{
			IDriverEntityCommand command = _getCommand(id);
			if (command != null)
				return command.Execute(args);
			_logger.Log(LogEntryLevel.Error, "Unknown command '" + id + "'");
			return new DriverEntityCommandResult(true, "Unknown command '" + id + "'");
		}
	}

	// "extension:doCommand": runs the command named by the "command" argument.
	public class ExtensionDoCommandExecutor : ExtensionCommandExecutor
	{
		public ExtensionDoCommandExecutor(Func<string, IDriverEntityCommand> getCommand, Logger logger) : base(getCommand, logger)
		{
		}

		public override DriverEntityCommandResult Execute(IDictionary<string, DriverEntityValue> args)
		{
			Dictionary<string, DriverEntityValue> rest = new Dictionary<string, DriverEntityValue>(args);
			rest.Remove("command");
			return Run(Text(args, "command"), rest);
		}
	}

	// "extension:setPropertyValue": runs the command under "propertyId" with {"value": value}.
	public class ExtensionSetPropertyValueExecutor : ExtensionCommandExecutor
	{
		public ExtensionSetPropertyValueExecutor(Func<string, IDriverEntityCommand> getCommand, Logger logger) : base(getCommand, logger)
		{
		}

		public override DriverEntityCommandResult Execute(IDictionary<string, DriverEntityValue> args)
		{
			Dictionary<string, DriverEntityValue> values = new Dictionary<string, DriverEntityValue>();
			DriverEntityValue value;
			if (args.TryGetValue("value", out value))
				values["value"] = value;
			return Run(Text(args, "propertyId"), values);
		}
	}

	public class ManuallyRaisedEventInstance
	{
		public ManuallyRaisedEventInstance(string id, DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
		{
			Definition = definition;
		}

		public DriverEntityEventDefinition Definition { get; }
	}

	public class CachedPropertyInstance
	{
		public CachedPropertyInstance(DriverEntityPropertyDefinition definition, EntityPropertyMetadataAttribute metadata)
		{
		}

		public DriverEntityValue Value { get; set; }
	}

	public class UiDefinitionProperty
	{
		private readonly string _xml;

		private UiDefinitionProperty(string xml)
		{
			_xml = xml;
		}

		public DriverEntityPropertyDefinition Definition { get; } = new DriverEntityPropertyDefinition();
		public EntityPropertyMetadataAttribute Metadata { get; } = new EntityPropertyMetadataAttribute { ExtensionUiProperty = true };

		// Reads UiDefinition.xml in directory; null when the file is not there.
		public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, Logger logger, LogEntryLevel level)
		{
			string path = Path.Combine(directory ?? "", "UiDefinition.xml");
			if (!File.Exists(path))
			{
				logger.Log(level, path + " not found");
				return null;
			}
			logger.Log(level, "Loading " + path);
			return new UiDefinitionProperty(File.ReadAllText(path));
		}

		public DriverEntityValue? GetValue(object instance, object typeLookup)
		{
			return new DriverEntityValue(_xml);
		}
	}

	// Holds property notifications until the outermost batch is disposed, then sends them together.
	public sealed class PropertyChangeTracker
	{
		private readonly object _lock = new object();
		private readonly Action<Dictionary<string, DriverEntityValue>> _send;
		private Dictionary<string, DriverEntityValue> _pending = new Dictionary<string, DriverEntityValue>();
		private int _depth;

		internal PropertyChangeTracker(Action<Dictionary<string, DriverEntityValue>> send)
		{
			_send = send;
		}

		// The flag is not used by the stand-in.
		public IDisposable StartBatchedUpdate(bool flag)
		{
			Monitor.Enter(_lock);
			_depth++;
			return new Batch(this);
		}

		internal void Notify(string id, DriverEntityValue value)
		{
			using (StartBatchedUpdate(false))
			{
				_pending[id] = value;
			}
		}

		private void End()
		{
			try
			{
				if (--_depth == 0 && _pending.Count > 0)
				{
					Dictionary<string, DriverEntityValue> changes = _pending;
					_pending = new Dictionary<string, DriverEntityValue>();
					_send(changes);
				}
			}
			finally
			{
				Monitor.Exit(_lock);
			}
		}

		private sealed class Batch : IDisposable
		{
			private readonly PropertyChangeTracker _tracker;

			public Batch(PropertyChangeTracker tracker)
			{
				_tracker = tracker;
			}

			public void Dispose()
			{
				_tracker.End();
			}
		}
	}

	// An entity whose [EntityProperty] properties and [EntityCommand] methods are found by reflection.
	public abstract class ReflectedAttributeDriverEntity : IDisposable
	{
		private readonly Dictionary<string, PropertyInfo> _reflectedProperties = new Dictionary<string, PropertyInfo>();
		private readonly Dictionary<string, CachedPropertyInstance> _properties = new Dictionary<string, CachedPropertyInstance>();
		private readonly Dictionary<string, IDriverEntityCommand> _commands = new Dictionary<string, IDriverEntityCommand>();
		private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>();

		protected ReflectedAttributeDriverEntity(string id)
		{
			ControllerId = id;
			PropertyChangeTracker = new PropertyChangeTracker(changes => PropertiesChanged?.Invoke(changes));
			foreach (PropertyInfo property in GetType().GetProperties())
			{
				EntityPropertyAttribute attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
				if (attribute != null)
					_reflectedProperties[attribute.Id] = property;
			}
			foreach (MethodInfo method in GetType().GetMethods())
			{
				EntityCommandAttribute attribute = method.GetCustomAttribute<EntityCommandAttribute>();
				if (attribute != null)
					_commands[attribute.Id] = new DelegateCommandInstance(attribute.Id, null, null, (commandId, instance, args, typeLookup, resultCallback) =>
					{
						method.Invoke(this, null);
						resultCallback(new DriverEntityCommandResult(false, null));
					}, new string[0]);
			}
		}

		public string ControllerId { get; }

		protected PropertyChangeTracker PropertyChangeTracker { get; }

		// The host's side: notifications, and the commands and events it lists.
		public event Action<Dictionary<string, DriverEntityValue>> PropertiesChanged;
		public event Action<DriverEntityEvent> EventRaised;
		public event Action DefinitionChanged;

		public IReadOnlyDictionary<string, IDriverEntityCommand> Commands
		{
			get { return _commands; }
		}

		public IReadOnlyDictionary<string, ManuallyRaisedEventInstance> Events
		{
			get { return _events; }
		}

		public DriverEntityValue? GetPropertyValue(string id)
		{
			CachedPropertyInstance added;
			PropertyInfo reflected;
			if (_properties.TryGetValue(id, out added))
				return added.Value;
			if (_reflectedProperties.TryGetValue(id, out reflected))
				return new DriverEntityValue((string)reflected.GetValue(this));
			return null;
		}

		public IDriverEntityCommand GetCommand(string id)
		{
			IDriverEntityCommand command;
			return id != null && _commands.TryGetValue(id, out command) ? command : null;
		}

		protected void AddProperty(object owner, string id, CachedPropertyInstance property)
		{
			_properties[id] = property;
		}

		protected void AddCommand(object owner, string id, IDriverEntityCommand command)
		{
			_commands[id] = command;
		}

		protected void AddEvent(object owner, string id, ManuallyRaisedEventInstance instance)
		{
			_events[id] = instance;
		}

		protected void RemoveCommand(string id)
		{
			_commands.Remove(id);
		}

		protected void RemoveEvent(string id)
		{
			_events.Remove(id);
		}

		protected void NotifyPropertyChanged(string id, DriverEntityValue value)
		{
			PropertyChangeTracker.Notify(id, value);
		}

		protected void RaiseEntityEvent(DriverEntityEvent entityEvent)
		{
			EventRaised?.Invoke(entityEvent);
		}

		protected void RaiseDefinitionChangedEvent()
		{
			DefinitionChanged?.Invoke();
		}

		public virtual void Dispose()
		{
		}
	}
}

namespace Crestron.DeviceDrivers.SDK
{
	public class DriverControllerCreationArgs
	{
		public DriverControllerCreationArgs(string driverId, string dataDirectoryPath)
		{
			DriverId = driverId;
			DriverDataDirectoryPath = dataDirectoryPath;
		}

		public string DriverId { get; }
		public string DriverDataDirectoryPath { get; }
	}

	public class DriverImplementationResources
	{
		public Logger Logger { get; } = new Logger();
		public Logger InitLogger { get; } = new Logger();

		public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPointType)
		{
			return new DriverImplementationResources();
		}
	}

	public class DataDrivenConfigurationControllerArgs
	{
		private DataDrivenConfigurationControllerArgs(Dictionary<string, DriverEntityValue?> values)
		{
			Values = values;
		}

		internal Dictionary<string, DriverEntityValue?> Values { get; }

		// Reads Configuration.json in the data directory: one object of item id to default value (string or boolean).
		public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string entityId)
		{
			Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
			using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path.Combine(args.DriverDataDirectoryPath, "Configuration.json"))))
			{
				foreach (JsonProperty item in document.RootElement.EnumerateObject())
				{
					values[item.Name] = item.Value.ValueKind == JsonValueKind.String
						? new DriverEntityValue(item.Value.GetString()) : new DriverEntityValue(item.Value.GetBoolean());
				}
			}
			return new DataDrivenConfigurationControllerArgs(values);
		}
	}

	public class ConfigurationItemErrors : Dictionary<string, string>
	{
	}

	public abstract class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction
		{
			Initialize = 0,
			Apply = 1
		}

		private readonly Dictionary<string, DriverEntityValue?> _values;

		protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
		{
			_values = args.Values;
		}

		// Merges the host's values into the current ones and applies all current values.
		internal ConfigurationItemErrors Apply(IDictionary<string, DriverEntityValue> values, ApplyConfigurationAction action)
		{
			foreach (KeyValuePair<string, DriverEntityValue> item in values)
				_values[item.Key] = item.Value;
			return ApplyItems(action, _values);
		}

		protected abstract ConfigurationItemErrors ApplyItems(ApplyConfigurationAction action, IDictionary<string, DriverEntityValue?> values);
	}

	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

		public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
			Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply, object a, object b) : base(args)
		{
			_apply = apply;
		}

		protected override ConfigurationItemErrors ApplyItems(ApplyConfigurationAction action, IDictionary<string, DriverEntityValue?> values)
		{
			return _apply(action, null, values);
		}
	}

	public class ConfigurableDriverEntity
	{
		public ConfigurableDriverEntity(string id, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configurationController)
		{
			Entity = entity;
			ConfigurationController = configurationController;
		}

		internal ReflectedAttributeDriverEntity Entity { get; }
		internal DataDrivenConfigurationController ConfigurationController { get; }
	}

	public abstract class DriverAssemblyEntryPoint
	{
		public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
	}

	// The host's handle on a driver instance.
	public abstract class DriverController : IDisposable
	{
		private readonly DataDrivenConfigurationController _configuration;

		protected DriverController(ConfigurableDriverEntity root)
		{
			Entity = root.Entity;
			_configuration = root.ConfigurationController;
			// The current values are applied once when the driver is created.
			_configuration.Apply(new Dictionary<string, DriverEntityValue>(), DataDrivenConfigurationController.ApplyConfigurationAction.Initialize);
		}

		// The root entity: its properties, commands, events and notifications.
		public ReflectedAttributeDriverEntity Entity { get; }

		public ConfigurationItemErrors ApplyConfiguration(IDictionary<string, DriverEntityValue> values)
		{
			return _configuration.Apply(values, DataDrivenConfigurationController.ApplyConfigurationAction.Apply);
		}

		public void Dispose()
		{
			Entity.Dispose();
		}
	}

	public class DispatchingDeviceController : DriverController
	{
		public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, object options) : base(root)
		{
		}
	}
}
