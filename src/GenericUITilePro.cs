/*
 * Implements a Crestron extension tile driver that shows an on/off status and icon, offers
 * programmable events and commands, and gates its actions behind a license key tied to the
 * controller's MAC address or a two-hour trial. The entry point builds the entity, whose
 * constructor wires up the data-driven configuration controller, the uiDefinition property and the
 * extension commands. ApplyConfigurationItems then reads settings, checks the license, initializes
 * the entity on its first run and rewrites the tile XML. Tile and programmable commands check
 * IsActive before raising deviceOn/deviceOff events or changing the stored state. State changes go
 * out as batched status and icon updates and can be saved to a per-driver file under /nvram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.CrestronXmlLinq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;


namespace GenericUITileV2
{

	internal class GenericUITileV2Entity : ReflectedAttributeDriverEntity
	{
		#region Private constants

		/// <summary>
		/// Status and Icon return these instead of the configured values once IsActive is false.
		/// </summary>
		private const string UnlicensedStatus = "Unlicensed";
		private const string UnlicensedIcon = "icAlertRegular";

		// ---- License key is matched per device against the controller's MAC address ----
		private const string LicenseSecret = "LICENSE_SECRET_PLACEHOLDER";

		// Trial = 2 hours from driver initialization.
		private const long TrialMilliseconds = 2L * 60 * 60 * 1000;

		// Device on/off state: survives a driver restart but is deleted when the
		// instance is deleted.
		private const string NvramDir = "/nvram";
		private const string StateFilePrefix = "GenericUITileV2_";
		private const string StateFileSuffix = "_State.txt";

		// Log level used while loading the uiDefinition file.
		private const LogEntryLevel FallbackLogLevel = (LogEntryLevel)1000;

		// Value types of the boolean "state" command parameter.
		private const DriverEntityValueType BoolValueType = DriverEntityValueType.Boolean;
		private const DriverEntityValueType NoElementValueType = DriverEntityValueType.None;

		/// <summary>
		/// RFC 4648 Base32 alphabet; GenerateUserFriendlyLicense indexes it with 5-bit values from
		/// 0 to 31.
		/// </summary>
		private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		#endregion

		#region Private fields

		private string _mainPageTitle = "Generic Device";
		private string _onStatus = "On";
		private string _offStatus = "Off";
		private string _onIcon = "icGenericDeviceOn";
		private string _offIcon = "icGenericDeviceOff";
		private bool _showInHome = true;
		private bool _showInRoom = true;

		/// <summary>
		/// Unmodified uiDefinition XML loaded at construction, or null if the file or its value is
		/// absent; BuildUiXml always starts from this copy, so earlier page-visibility edits never
		/// pile up.
		/// </summary>
		private readonly string _baseUiXml;
		private readonly CachedPropertyInstance _uiDefinitionProperty;

		/// <summary>
		/// Volatile so that the trial timer thread and command threads see current values; the
		/// read-modify-write in SetDeviceStateToggle still takes _stateLock.
		/// </summary>
		private volatile bool _deviceState;
		private readonly object _stateLock = new object();
		private bool _persistState = true;
		private bool _initialized;

		private readonly string _dataDir;
		private readonly string _driverId;

		private string _licenseKey = "";
		private bool _isLicensed;
		/// <summary>
		/// Starts true so the entity is active between construction and the first configuration
		/// apply.
		/// </summary>
		private bool _isTrialActive = true;
		private readonly object _trialLock = new object();
		private System.Threading.Timer _trialTimer;

		/// <summary>
		/// Set at the end of the first RegisterProgrammables; afterwards AddEventNamed and
		/// AddCommandNamed remove the old entry before re-adding it.
		/// </summary>
		private bool _programmablesRegistered;

		#endregion

		private static void DiagError(string msg)
		{
			// Swallows any logging failure so diagnostic calls inside catch blocks never throw a
			// second exception.
			try
			{
				ErrorLog.Error("GenericUITileV2: " + msg);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Initializes a new instance of the GenericUITileV2Entity class.
		/// </summary>
		/// <param name="args">Driver creation arguments</param>
		/// <param name="resources">Driver implementation resources</param>
		public GenericUITileV2Entity(DriverControllerCreationArgs args, DriverImplementationResources resources) : base("$root")
		{
			_dataDir = args.DriverDataDirectoryPath;
			_driverId = args.DriverId;

			try
			{
				// Automatically handles Configuration.json and calls ApplyConfigurationItems with current values
				DataDrivenConfigurationControllerArgs configArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, "$root");
				ConfigurationController = new DelegateDataDrivenConfigurationController(configArgs, ApplyConfigurationItems, null, null);

				UiDefinitionProperty uiDefinitionProperty = UiDefinitionProperty.LoadFromDirectoryIfExists(
					args.DriverDataDirectoryPath, resources.InitLogger, FallbackLogLevel);

				if (uiDefinitionProperty != null)
				{

					//Remember the uiDefinition XML so it can be rewritten when the page selection changes
					DriverEntityValue? baseUiValue = uiDefinitionProperty.GetValue(null, null);
					// Stays null when the property has no value; BuildUiXml then returns null
					// unchanged.
					_baseUiXml = baseUiValue.HasValue ? baseUiValue.Value.GetValue<string>() : null;

					// Register a cached copy whose value matches the selected pages
					_uiDefinitionProperty = new CachedPropertyInstance(uiDefinitionProperty.Definition, uiDefinitionProperty.Metadata)
					{
						Value = new DriverEntityValue(BuildUiXml())
					};
					AddProperty(_uiDefinitionProperty, "extension:uiDefinition", _uiDefinitionProperty);
				}
				else
				{
					// Construction continues without the uiDefinition property;
					// _uiDefinitionProperty stays null, so RefreshUiDefinition later does nothing.
					DiagError(string.Concat("UiDefinition NOT FOUND in data dir '", _dataDir ?? "<null>", "' - tile UI will be missing"));
				}

                // We need to add the two things that actually make the extension UI appear for this driver: (1) the built-in "extension:doCommand" command, and
                // (2) a property containing the extension UI definition, gathered from the "uiDefinition" file in the data directory.
                ExtensionDoCommandExecutor doCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, resources.Logger);
				AddCommand(this, "extension:doCommand", doCommandExecutor);

				// Allow the builtin 'extension:setPropertyValue' command to call 'RefreshValue' actions on drivers,
				// this is required if our extension's WebView JavaScript is using 'Syncable' properties
				ExtensionSetPropertyValueExecutor setPropertyValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger);
				AddCommand(this, "extension:setPropertyValue", setPropertyValueExecutor);

				// Runs with the default title, so the friendly names start as "Generic Device On"
				// and so on until a configured title triggers re-registration.
				RegisterProgrammables();
			}
			catch (Exception e)
			{
				DiagError(string.Concat("ctor FAILED: ", e.GetType().Name, ": ", e.Message, " | ", e.StackTrace));
				// After logging, rethrows so the entry point can log again and fail controller
				// creation.
				throw;
			}

		}

		internal DataDrivenConfigurationController ConfigurationController { get; private set; }


		#region Dispose -- release every cached/persisted artifact when the driver instance is deleted

		public override void Dispose()
		{
			// Release everything this instance cached / persisted so that deleting it leaves no
			// per-device keys or state behind.
			StopTrialTimer();
			// Stopping the timer first keeps OnTrialExpired from pushing state for an instance
			// that is being torn down.
			DeleteStateFile();
			base.Dispose();
		}

		#endregion

		#region Extension UI properties and commands

		[EntityProperty(Id = "status")]
		[EntityPropertyMetadata(ExtensionUiProperty = true)]
		public string Status
		{
			get
			{
				// When the license is missing and the trial has expired, the configured texts are
				// hidden regardless of the device state.
				if (!IsActive())
					return UnlicensedStatus;
				return _deviceState ? _onStatus : _offStatus;
			}
		}

		[EntityProperty(Id = "icon")]
		[EntityPropertyMetadata(ExtensionUiProperty = true)]
		public string Icon
		{
			get
			{
				if (!IsActive())
					return UnlicensedIcon;
				return _deviceState ? _onIcon : _offIcon;
			}
		}

		[EntityProperty(Id = "mainPageTitle")]
		[EntityPropertyMetadata(ExtensionUiProperty = true)]
		public string MainPageTitle
		{
			get { return _mainPageTitle; }
		}

		[EntityCommand(Id = "toggleTile")]
		public void ToggleTile()
		{
			// Only raises the deviceOn or deviceOff event for the opposite of the current state;
			// _deviceState itself is not changed here.
			if (IsActive())
				TriggerDeviceOnOff(!_deviceState);
		}

		[EntityCommand(Id = "toggleButton")]
		public void ToggleButton()
		{
			if (IsActive())
				TriggerDeviceOnOff(!_deviceState);
		}

		#endregion

		#region Programmable events and commands

		private void RegisterProgrammables()
		{
			// An empty configured title falls back to "Device", for example giving friendly names
			// "Device On" and "Device Set State".
			string name = string.IsNullOrEmpty(_mainPageTitle) ? "Device" : _mainPageTitle;

			AddEventNamed("deviceOn", name + " On");
			AddEventNamed("deviceOff", name + " Off");

			// Each action checks IsActive when it runs, not when it is registered, so commands
			// stay registered after the trial ends but do nothing.
			AddCommandNamed("setStateOnOff", name + " Set State", true, state =>
			{
				if (IsActive())
					SetDeviceStateOnOff(state);
			});
			AddCommandNamed("setStateToggle", name + " Set State Toggle", false, state =>
			{
				if (IsActive())
					SetDeviceStateToggle();
			});
			AddCommandNamed("triggerDeviceOnOff", name + " Trigger", true, trigger =>
			{
				if (IsActive())
					TriggerDeviceOnOff(trigger);
			});
			AddCommandNamed("triggerDeviceToggle", name + " Trigger Toggle", false, state =>
			{
				if (IsActive())
					TriggerDeviceOnOff(!_deviceState);
			});

			_programmablesRegistered = true;
		}

		private void AddEventNamed(string id, string friendlyName)
		{
			try
			{
				// On the first registration there is nothing to remove; re-registration after a
				// title change replaces the entry so the new friendly name takes effect.
				if (_programmablesRegistered)
					RemoveEvent(id);

				DriverEntityEventDefinition definition = new DriverEntityEventDefinition(
					new Dictionary<string, DriverEntityPropertyDefinition>(),
					new DriverEntityLocalizedString(friendlyName, null));
				DriverEntityEventMetadata metadata = new DriverEntityEventMetadata(true, null);

				AddEvent(this, id, new ManuallyRaisedEventInstance(id, definition, metadata));
			}
			catch (Exception e)
			{
				DiagError("AddEventNamed(" + id + ") FAILED: " + e.Message);
			}
		}

		private void AddCommandNamed(string id, string friendlyName, bool hasBoolParam, Action<bool> action)
		{
			try
			{
				if (_programmablesRegistered)
					RemoveCommand(id);

				Dictionary<string, DriverEntityParameterDefinition> parameters = new Dictionary<string, DriverEntityParameterDefinition>();
				string[] requiredParameters;

				if (hasBoolParam)
				{
					// Boolean value type with no element type, describing a single bool "state"
					// argument.
					DriverEntityTypeDefinition boolType = new DriverEntityTypeDefinition(BoolValueType, NoElementValueType, null, null, null, null, null);
					parameters["state"] = new DriverEntityParameterDefinition(
						new DriverEntityLocalizedString("State", null), null, boolType, null, null, null, null, false, false, null);
					requiredParameters = new[] { "state" };
				}
				else
				{
					requiredParameters = new string[0];
				}

				DriverEntityCommandDefinition definition = new DriverEntityCommandDefinition(
					parameters, null, null, new DriverEntityLocalizedString(friendlyName, null));
				DriverEntityCommandMetadata metadata = new DriverEntityCommandMetadata(true, false);

				// A missing or null argument dictionary, or a command declared without the
				// parameter, leaves state false, so the parameterless commands always call their
				// action with false.
				DelegateCommandInstance.ExecuteMethod execute = (commandId, instance, commandArgs, typeLookup, resultCallback) =>
				{
					bool state = false;
					DriverEntityValue stateValue;
					if (hasBoolParam && commandArgs != null && commandArgs.TryGetValue("state", out stateValue))
						state = stateValue.GetValue<bool>();

					action(state);

					// Reports completion to the caller when a callback is supplied, after the
					// action has run synchronously.
					if (resultCallback != null)
						resultCallback(new DriverEntityCommandResult(false, null));
				};

				AddCommand(this, id, new DelegateCommandInstance(id, definition, metadata, execute, requiredParameters));
			}
			catch (Exception e)
			{
				DiagError("AddCommandNamed(" + id + ") FAILED: " + e.Message);
			}
		}

		private void TriggerDeviceOnOff(bool state)
		{
			// true raises deviceOn and false raises deviceOff; raise failures are logged and not
			// rethrown.
			string eventId = state ? "deviceOn" : "deviceOff";
			try
			{
				RaiseEntityEvent(new DriverEntityEvent(eventId, null));
			}
			catch (Exception e)
			{
				DiagError(string.Concat("TriggerDeviceOnOff(", state.ToString(), ") FAILED: ", e.Message));
			}
		}

		#endregion

		#region Device state

		private void SetDeviceStateOnOff(bool state)
		{
			lock (_stateLock)
			{
				_deviceState = state;
			}
			// Notifies outside the lock; Status and Icon read _deviceState again, so a concurrent
			// change may be reported instead.
			PushState();
			if (_persistState)
				SaveDeviceState(state);
		}

		private void SetDeviceStateToggle()
		{
			bool newState;
			lock (_stateLock)
			{
				_deviceState = !_deviceState;
				newState = _deviceState;
			}
			PushState();
			// Saves newState captured inside the lock rather than rereading _deviceState, so the
			// file matches this toggle's result.
			if (_persistState)
				SaveDeviceState(newState);
		}

		private void PushState()
		{
			// Status and Icon are sent as one batch, so clients never see a new status paired with
			// an old icon.
			using (PropertyChangeTracker.StartBatchedUpdate(false))
			{
				NotifyPropertyChanged("status", new DriverEntityValue(Status));
				NotifyPropertyChanged("icon", new DriverEntityValue(Icon));
			}
		}

		private void PushAll()
		{
			// The nested PushState batch sits inside this outer one, so title, status and icon go
			// out together.
			using (PropertyChangeTracker.StartBatchedUpdate(false))
			{
				NotifyPropertyChanged("mainPageTitle", new DriverEntityValue(_mainPageTitle));
				PushState();
			}
		}

		#endregion

		#region Utils - UI XML generation ///

		// Returns the uiDefinition XML with the page visibility attributes set from configuration.
		private string BuildUiXml()
		{
			// With no source XML, null or empty is returned as-is, which RefreshUiDefinition
			// treats as nothing to apply.
			if (string.IsNullOrEmpty(_baseUiXml))
				return _baseUiXml;

			try
			{
				XDocument document = XDocument.Parse(_baseUiXml);
				// Only the first tile element anywhere in the document is edited.
				XElement tile = document.Descendants("tile").FirstOrDefault();
				if (tile == null)
				{
					DiagError("BuildUiXml: no <tile> element in UI XML");
					return _baseUiXml;
				}

				XAttribute showInHome = tile.Attribute("showinhomepage");
				// Attributes are only changed when they already exist; the tile gets no new
				// attributes. For example, _showInHome false sets showinhomepage="#false".
				if (showInHome != null)
					showInHome.SetValue(_showInHome ? "#true" : "#false");

				XAttribute showInRoom = tile.Attribute("showinroompage");
				if (showInRoom != null)
					showInRoom.SetValue(_showInRoom ? "#true" : "#false");

				return WithSourceDeclaration(document.ToString());
			}
			catch (Exception e)
			{
				DiagError("BuildUiXml FAILED: " + e.Message);
				// Any parse or edit failure falls back to the unmodified source XML, so the tile
				// keeps its original page visibility.
				return _baseUiXml;
			}
		}

		// Replaces any XML declaration on the body with the one from the source uiDefinition.
		private string WithSourceDeclaration(string body)
		{
			if (string.IsNullOrEmpty(body))
				return body;

			// Removes a declaration from the start of the serialized body. For example, "<?xml
			// version=\"1.0\"?><tile/>" becomes "<tile/>" before the source declaration is added
			// back.
			string trimmed = body.TrimStart();
			if (trimmed.StartsWith("<?xml", StringComparison.Ordinal))
			{
				int end = trimmed.IndexOf("?>", StringComparison.Ordinal);
				if (end > 0)
					body = trimmed.Substring(end + 2).TrimStart();
			}

			string declaration = ExtractXmlDeclaration(_baseUiXml);
			if (!string.IsNullOrEmpty(declaration))
				return declaration + Environment.NewLine + body;
			return body;
		}

		private static string ExtractXmlDeclaration(string xml)
		{
			if (string.IsNullOrEmpty(xml))
				return "";

			string trimmed = xml.TrimStart();
			if (!trimmed.StartsWith("<?xml", StringComparison.Ordinal))
				return "";

			// end <= 0 means no "?>" follows the "<?xml" start; returning "" makes
			// WithSourceDeclaration leave the body without a declaration.
			int end = trimmed.IndexOf("?>", StringComparison.Ordinal);
			if (end <= 0)
				return "";
			return trimmed.Substring(0, end + 2);
		}

		private void RefreshUiDefinition(bool notify)
		{
			if (_uiDefinitionProperty == null)
				return;

			string xml = BuildUiXml();
			// Keeps the previous cached value if the build produced nothing.
			if (string.IsNullOrEmpty(xml))
				return;

			_uiDefinitionProperty.Value = new DriverEntityValue(xml);
			// The first apply only updates the cached value silently; later applies also tell
			// listeners that the definition changed.
			if (notify)
				NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(xml));
		}

		#endregion

		#region State persistence

		private string StateFilePath()
		{
			// For example, driver id "abc" gives "/nvram/GenericUITileV2_abc_State.txt"; a null or
			// empty id shares the "default" file.
			string id = string.IsNullOrEmpty(_driverId) ? "default" : _driverId;
			return Path.Combine(NvramDir, StateFilePrefix + id + StateFileSuffix);
		}

		private bool LoadDeviceState()
		{
			string path = StateFilePath();
			try
			{
				if (string.IsNullOrEmpty(path) || !File.Exists(path))
					return false;

				using (StreamReader reader = new StreamReader(path))
				{
					bool saved;
					// Only text that parses as true, such as "True" or " true ", yields on;
					// "False", garbage, a missing file or a read error all yield off.
					return bool.TryParse(reader.ReadToEnd().Trim(), out saved) && saved;
				}
			}
			catch
			{
				return false;
			}
		}

		private void SaveDeviceState(bool state)
		{
			string path = StateFilePath();
			if (string.IsNullOrEmpty(path))
				return;

			try
			{
				if (!Directory.Exists(NvramDir))
					Directory.CreateDirectory(NvramDir);

				// append false overwrites the file with bool.ToString output, "True" or "False",
				// which LoadDeviceState parses back.
				using (StreamWriter writer = new StreamWriter(path, false))
				{
					writer.Write(state.ToString());
				}
			}
			catch
			{
			}
		}

		private void DeleteStateFile()
		{
			string path = StateFilePath();
			if (string.IsNullOrEmpty(path))
				return;

			try
			{
				if (File.Exists(path))
					File.Delete(path);
			}
			catch
			{
			}
		}

		#endregion

		#region Configuration

		private ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			try
			{
				// Only actions ordered at or below Apply are handled; others fall through to the
				// null result.
				if (action <= DataDrivenConfigurationController.ApplyConfigurationAction.Apply)
				{
					bool firstApply = !_initialized;
					bool titleChanged = false;
					string text;
					bool flag;

					if (TryGetConfig(values, "LicenseKey", out text))
						_licenseKey = text ?? "";

					if (TryGetConfig(values, "PersistState", out flag))
					{
						// Turning persistence off removes any saved file right away, so a later
						// restart starts off.
						if (!flag)
							DeleteStateFile();
						_persistState = flag;
					}

					if (TryGetConfig(values, "MainPageTitle", out text))
					{
						string title = text ?? "";
						if (title != _mainPageTitle)
						{
							_mainPageTitle = title;
							titleChanged = true;
						}
					}

					// Empty icon keys are ignored and the previous icon is kept, whereas empty
					// status texts are accepted; only null status texts are skipped.
					if (TryGetConfig(values, "OnIcon", out text) && !string.IsNullOrEmpty(text))
						_onIcon = ValidateIconKey("OnIcon", text);

					if (TryGetConfig(values, "OffIcon", out text) && !string.IsNullOrEmpty(text))
						_offIcon = ValidateIconKey("OffIcon", text);

					if (TryGetConfig(values, "OnStatus", out text) && text != null)
						_onStatus = text;

					if (TryGetConfig(values, "OffStatus", out text) && text != null)
						_offStatus = text;

					if (TryGetConfig(values, "ShowInHome", out flag))
						_showInHome = flag;

					if (TryGetConfig(values, "ShowInRoom", out flag))
						_showInRoom = flag;

					// The license is rechecked on every apply, so changing or clearing the key
					// takes effect immediately.
					_isLicensed = !string.IsNullOrEmpty(_licenseKey) && VerifyLicenseKey(_licenseKey);
					if (_isLicensed)
					{
						_isTrialActive = true;
						StopTrialTimer();
					}
					else if (_initialized)
					{
						// For an unlicensed, already initialized instance, each apply re-arms the
						// countdown to a full two hours and pushes the now-active state.
						RestartTrial();
					}

					// Initialization runs after the license check, so StartTrialTimer skips the
					// timer when a valid key is configured from the start.
					if (!_initialized)
						InitializeEntity();
					else
						PushAll();

					RefreshUiDefinition(!firstApply);

					if (titleChanged)
					{
						// Re-registers the events and commands under the new title, then raises a
						// definition-changed event so their new friendly names are seen.
						RegisterProgrammables();
						try
						{
							RaiseDefinitionChangedEvent();
						}
						catch (Exception e)
						{
							DiagError("RaiseDefinitionChangedEvent FAILED: " + e.Message);
						}
					}
				}
			}
			catch (Exception e)
			{
				DiagError("ApplyConfigurationItems FAILED: " + e.GetType().Name + ": " + e.Message + " | " + e.StackTrace);
			}
			// Always reports no item errors; failures above are only logged.
			return null;
		}

		private void InitializeEntity()
		{
			_initialized = true;
			// Without persistence the device starts off and any saved file is not read.
			_deviceState = _persistState && LoadDeviceState();
			PushAll();
			StartTrialTimer();
		}

		private static bool TryGetConfig<T>(IDictionary<string, DriverEntityValue?> values, string id, out T result)
		{
			DriverEntityValue? value;
			if (values.TryGetValue(id, out value) && value.HasValue)
			{
				// GetValue<T> may throw on a type mismatch; ApplyConfigurationItems' catch logs it
				// and abandons the rest of that apply.
				result = value.Value.GetValue<T>();
				return true;
			}
			result = default(T);
			return false;
		}

		private static string ValidateIconKey(string id, string key)
		{
			// Only logs a warning; the key is used unchanged either way, for example "myIcon".
			if (!key.StartsWith("ic", StringComparison.Ordinal))
				DiagError(id + " '" + key + "' does not look like a Crestron icon key (expected an 'ic' prefix)");
			return key;
		}

		#endregion

		#region Licensing and trial

		private bool IsActive()
		{
			// Either a valid license or a running trial enables the commands and the configured
			// status and icon.
			return _isLicensed || _isTrialActive;
		}

		private void StartTrialTimer()
		{
			if (_isLicensed)
				return;

			lock (_trialLock)
			{
				if (_trialTimer != null)
					_trialTimer.Dispose();
				// A one-shot timer: due after TrialMilliseconds (7,200,000 ms), with period -1 so
				// it never repeats.
				_trialTimer = new System.Threading.Timer(OnTrialExpired, null, TrialMilliseconds, -1L);
			}
			_isTrialActive = true;
		}

		private void StopTrialTimer()
		{
			lock (_trialLock)
			{
				if (_trialTimer != null)
				{
					_trialTimer.Dispose();
					_trialTimer = null;
				}
			}
		}

		private void RestartTrial()
		{
			if (_isLicensed)
				return;

			_isTrialActive = true;
			lock (_trialLock)
			{
				if (_trialTimer != null)
					_trialTimer.Change(TrialMilliseconds, -1L);
				else
					_trialTimer = new System.Threading.Timer(OnTrialExpired, null, TrialMilliseconds, -1L);
			}
			PushState();
		}

		private void OnTrialExpired(object userSpecific)
		{
			// Runs on a timer thread; the pushed state makes Status and Icon switch to the
			// unlicensed values.
			_isTrialActive = false;
			if (!_isLicensed)
				PushState();
		}

		private bool VerifyLicenseKey(string key)
		{
			// Uses the MAC address of adapter 0; with no MAC address, any key fails.
			string mac = CrestronEthernetHelper.GetEthernetParameter(
				CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
			if (string.IsNullOrEmpty(mac))
				return false;

			try
			{
				string normalized = NormalizeLicenseKey(key);
				string expected = GenerateUserFriendlyLicense(LicenseSecret, mac);
				// Keys are compared after normalization and ignoring case, so "abcd-efgh" and
				// "ABCDEFGH" are treated as equal.
				return string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		private static string NormalizeLicenseKey(string key)
		{
			// Removes all dashes, then trims and uppercases, for example " abcd-EFGH " becomes
			// "ABCDEFGH".
			return key.Replace("-", "").Trim().ToUpperInvariant();
		}

		// HMAC-SHA256 of the MAC address, Base32 encoded and cut/padded to 32 characters.
		private static string GenerateUserFriendlyLicense(string secret, string mac)
		{
			using (HMACSHA256 hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret)))
			{
				byte[] hash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(mac));
				StringBuilder builder = new StringBuilder();
				int bitCount = 0;
				int buffer = 0;

				foreach (byte b in hash)
				{
					// Shifts each byte into the bit buffer and emits one character for every full
					// 5-bit group, leaving the rest. For example, after the first byte 8 bits are
					// held, one character is emitted and 3 remain.
					buffer = (buffer << 8) | b;
					bitCount += 8;
					for (; bitCount >= 5; bitCount -= 5)
						builder.Append(Base32Alphabet[(buffer >> (bitCount - 5)) & 31]);
				}
				// A 32-byte HMAC-SHA256 hash holds 256 bits: 51 full groups plus 1 leftover bit,
				// which is left-shifted into a 52nd character.
				if (bitCount > 0)
					builder.Append(Base32Alphabet[(buffer << (5 - bitCount)) & 31]);

				string license = builder.ToString().TrimEnd('=').ToUpperInvariant();
				// With 52 characters, the first 32 are kept; padding with 'A' applies only to
				// shorter output.
				return license.Length >= 32 ? license.Substring(0, 32) : license.PadRight(32, 'A');
			}
		}

		#endregion
	}

	public class GenericUITileV2EntryPoint : DriverAssemblyEntryPoint
	{
		public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
		{
			try
			{
				DriverImplementationResources resources = DriverImplementationResources.FromCreationArgs(args, typeof(GenericUITileV2EntryPoint));

				GenericUITileV2Entity entity = new GenericUITileV2Entity(args, resources);
				// The entity is wrapped with its configuration controller so the dispatching
				// controller can route configuration and entity calls to it.
				return new DispatchingDeviceController(new ConfigurableDriverEntity(entity.ControllerId, entity, entity.ConfigurationController), args, null);
			}
			catch (Exception e)
			{
				try
				{
					ErrorLog.Error("GenericUITileV2: CreateDriverControllerInstance FAILED: " + e.GetType().Name + ": " + e.Message + " | " + e.StackTrace);
				}
				catch
				{
				}
				// Rethrows after logging so the host sees the creation failure.
				throw;
			}

		}
	}//EndClass
}//EndNamespace
