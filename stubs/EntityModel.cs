// Stand-in for the controller's device-driver SDK (entity model areas), written from the driver's calls.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
	public class DriverEntityEvent
	{
		public DriverEntityEvent(string id, IDictionary<string, DriverEntityValue> parameters)
		{
			Id = id;
		}

		public string Id { get; }
	}

	public class DriverEntityCommandResult
	{
		public DriverEntityCommandResult(bool isError, string message)
		{
			IsError = isError;
			Message = message;
		}

		public bool IsError { get; }
		public string Message { get; }
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	public enum DriverEntityValueType
	{
		None = 0,
		Boolean = 1
	}

	// One value, a string or a bool.
	public struct DriverEntityValue
	{
		private readonly object _value;

		public DriverEntityValue(string value)
		{
			_value = value;
		}

		public DriverEntityValue(bool value)
		{
			_value = value;
		}

		public T GetValue<T>()
		{
			return (T)_value;
		}

		public override string ToString()
		{
			return Convert.ToString(_value);
		}
	}

	public class DriverEntityLocalizedString
	{
		public DriverEntityLocalizedString(string text, IDictionary<string, string> translations)
		{
			Text = text;
		}

		public string Text { get; }
	}

	public class DriverEntityPropertyDefinition
	{
	}

	public class DriverEntityTypeDefinition
	{
		public DriverEntityTypeDefinition(DriverEntityValueType valueType, DriverEntityValueType elementType, object a, object b, object c, object d, object e)
		{
		}
	}

	public class DriverEntityParameterDefinition
	{
		public DriverEntityParameterDefinition(DriverEntityLocalizedString friendlyName, object description, DriverEntityTypeDefinition type,
			object a, object b, object c, object d, bool e, bool f, object g)
		{
		}
	}

	public class DriverEntityEventDefinition
	{
		public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> parameters, DriverEntityLocalizedString friendlyName)
		{
			FriendlyName = friendlyName;
		}

		public DriverEntityLocalizedString FriendlyName { get; }
	}

	public class DriverEntityEventMetadata
	{
		public DriverEntityEventMetadata(bool programmable, object other)
		{
		}
	}

	public class DriverEntityCommandDefinition
	{
		public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters, object a, object b, DriverEntityLocalizedString friendlyName)
		{
			Parameters = parameters;
			FriendlyName = friendlyName;
		}

		public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; }
		public DriverEntityLocalizedString FriendlyName { get; }
	}

	public class DriverEntityCommandMetadata
	{
		public DriverEntityCommandMetadata(bool programmable, bool other)
		{
		}
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
	public enum LogEntryLevel
	{
		Error,
		Warning,
		Info,
		Debug
	}

	public class Logger
	{
		public void Log(LogEntryLevel level, string message)
		{
			Console.Error.WriteLine(level + ": " + message);
		}
	}
}
