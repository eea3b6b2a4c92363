// Stand-in for the DeviceConnect Hub service: answers IAirStreamHubService from the farm in memory. One instance
// serves one connection and holds the session logged in on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;

namespace DeviceConnectServer
{
    public class HubService : IAirStreamHubService
    {
        public const string ForceInstall = "ForceInstall";
        public const string IncludeInstalledApplications = "IncludeInstalledApplications";

        private readonly Farm _farm;
        private UserRecord _user;

        public HubService(Farm farm)
        {
            _farm = farm;
        }

        private Task<T> Locked<T>(Func<T> action, bool anonymous = false)
        {
            lock (_farm.Lock)
            {
                if (!anonymous && _user == null)
                {
                    throw new UnauthorizedAccessException("Not logged in.");
                }

                return Task.FromResult(action());
            }
        }

        private Task<INull> Locked(Action action)
        {
            return Locked<INull>(() =>
            {
                action();
                return null;
            });
        }

        private UserRecord User => _user;

        private IUserSession StartSession(UserRecord user, string token = null)
        {
            _user = user;
            token = token ?? Guid.NewGuid().ToString("N");
            _farm.Sessions[token] = user.Id;

            var session = ServiceObjectFactory.New<IUserSession>();
            session.SessionToken = token;
            session.User = Farm.Copy<IUser>(user);
            return session;
        }

        public Task<IUserSession> Login(string userName, string password) => Locked(() =>
            StartSession(_farm.Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase) && u.Password == password)
                ?? throw new UnauthorizedAccessException("Invalid user name or password.")), true);

        public Task<IUserSession> LoginWithApiKey(string userName, string apiKey) => Locked(() =>
            StartSession(_farm.Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase) && string.Equals(u.ApiKey, apiKey, StringComparison.OrdinalIgnoreCase))
                ?? throw new UnauthorizedAccessException("Invalid user name or API key.")), true);

        public Task<IUserSession> ResumeSession(string sessionToken) => Locked(() =>
            StartSession(_farm.Sessions.TryGetValue(sessionToken ?? "", out var userId) ? _farm.User(userId) : throw new UnauthorizedAccessException("Unknown session."), sessionToken), true);

        public Task<IDevice[]> GetAllDevices() => Locked(() => _farm.Devices.Select(d => Farm.Copy<IDevice>(d)).ToArray());

        public Task<IDevice> GetDevice(Guid deviceId, IQueryOption[] options) => Locked(() =>
        {
            var record = _farm.Device(deviceId);
            var device = Farm.Copy<IDevice>(record);
            var include = (options ?? new IQueryOption[0]).FirstOrDefault(o => o.Name == IncludeInstalledApplications);

            if (include == null || include.Value == "true")
            {
                device.InstalledApplications = record.Installed.Select(id => Farm.Copy<IApplication>(_farm.App(id))).ToArray();
            }

            return device;
        });

        public Task<IApplication[]> GetAllApplications(bool includeDisabled) => Locked(() =>
        {
            return _farm.Apps.Where(a => includeDisabled || a.Enabled).Select(a => Farm.Copy<IApplication>(a)).ToArray();
        });

        /// <summary>
        /// Makes an app of an uploaded file without unpacking it: the system comes from the extension, the identifier,
        /// display name and version from the name, written as identifier[-version].
        /// </summary>
        public Task<IApplication> Upload(string fileName, byte[] data) => Locked(() =>
        {
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            var os = extension == ".apk" ? DeviceOperatingSystem.Android : extension == ".ipa" ? DeviceOperatingSystem.Ios
                : throw new ArgumentOutOfRangeException(nameof(fileName), fileName, "Only .apk and .ipa files can be uploaded.");
            var name = Path.GetFileNameWithoutExtension(fileName);
            var dash = name.LastIndexOf('-');
            var versioned = dash > 0 && dash + 1 < name.Length && char.IsDigit(name[dash + 1]);
            var version = versioned ? name.Substring(dash + 1) : "1.0";
            var identifier = versioned ? name.Remove(dash) : name;

            var app = new AppRecord
            {
                Id = Guid.NewGuid(), FileName = fileName, ApplicationIdentifier = identifier, OperatingSystem = os,
                DisplayName = identifier, Version = version, BuildVersion = "1", Enabled = true, Data = data,
                VersionCounter = _farm.Apps.Count(a => a.ApplicationIdentifier == identifier && a.Version == version) + 1,
                MinimumOperatingSystemVersion = os == DeviceOperatingSystem.Android ? "5.0" : "9.0",
                CreatedDate = DateTime.UtcNow
            };
            _farm.Apps.Add(app);
            _farm.Record("Uploaded", User, null, app, $"{fileName} uploaded ({data.Length} bytes).");
            return Farm.Copy<IApplication>(app);
        });

        public Task<INull> RenameApplication(Guid applicationId, string name) => Locked(() =>
        {
            var app = _farm.App(applicationId);
            _farm.Record("AppRenamed", User, null, app, $"{app.DisplayName} renamed to {name}.");
            app.DisplayName = name;
        });

        public Task<byte[]> DownloadOriginal(Guid applicationId) => Locked(() => _farm.App(applicationId).Data);

        public Task<INull> DeleteApplication(Guid applicationId) => Locked(() =>
        {
            var app = _farm.App(applicationId);
            _farm.Apps.Remove(app);
            _farm.Devices.ForEach(d => d.Installed.Remove(app.Id));
            _farm.Record("AppDeleted", User, null, app, $"{app.DisplayName} deleted.");
        });

        public Task<IOperationResult> InstallApplication(Guid deviceId, Guid applicationId, IPropertyValue[] options, bool force) => Locked(() =>
        {
            var device = _farm.Device(deviceId);
            var app = _farm.App(applicationId);

            if (app.OperatingSystem != device.OperatingSystem)
            {
                return Farm.Result(false, $"{app.DisplayName} is not an app for {device.OperatingSystem}.");
            }

            force |= (options ?? new IPropertyValue[0]).Any(o => o.Name == ForceInstall && o.Value == "true");
            var other = device.Installed.Select(_farm.App).FirstOrDefault(a => a.ApplicationIdentifier == app.ApplicationIdentifier && a.Id != app.Id);

            if (other != null && !force)
            {
                return Farm.Result(false, $"Another version of {app.DisplayName} ({other.Version}/{other.BuildVersion}#{other.VersionCounter}) is installed on {device.Name}.", true);
            }

            device.Installed.RemoveAll(id => other != null && id == other.Id);

            if (!device.Installed.Contains(app.Id))
            {
                device.Installed.Add(app.Id);
            }

            var automation = (options ?? new IPropertyValue[0]).Any(o => o.Name == ApplicationLaunchOptions.NativeAutomation && o.Value == "true");
            _farm.Record("Installed", User, device, app, $"{app.DisplayName} {app.Version} installed{(automation ? " with native automation" : "")}.");
            return Farm.Result(true, null);
        });

        public Task<IOperationResult> UninstallApplication(Guid deviceId, Guid applicationId, bool preserveData) => Locked(() =>
        {
            var device = _farm.Device(deviceId);
            var app = _farm.App(applicationId);
            var installed = device.Installed.Select(_farm.App).FirstOrDefault(a => a.ApplicationIdentifier == app.ApplicationIdentifier);

            if (installed == null)
            {
                return Farm.Result(false, $"{app.DisplayName} is not installed on {device.Name}.");
            }

            device.Installed.Remove(installed.Id);
            _farm.Record("Uninstalled", User, device, installed, $"{installed.DisplayName} uninstalled{(preserveData ? ", data preserved" : "")}.");
            return Farm.Result(true, null);
        });

        public Task<IOperationResult> LaunchApplication(Guid deviceId, Guid applicationId, IPropertyValue[] options) => Locked(() =>
        {
            var device = _farm.Device(deviceId);
            var app = _farm.App(applicationId);

            if (!device.Installed.Contains(app.Id))
            {
                return Farm.Result(false, $"{app.DisplayName} is not installed on {device.Name}.");
            }

            _farm.Record("Launched", User, device, app, $"{app.DisplayName} launched.");
            return Farm.Result(true, null);
        });

        public Task<IOperationResult<string>> GetLogBuffer(Guid deviceId, string filterSpec = null) => Locked(() =>
        {
            var lines = _farm.Device(deviceId).Log.Where(l => string.IsNullOrEmpty(filterSpec) || l.IndexOf(filterSpec, StringComparison.OrdinalIgnoreCase) >= 0);
            return Farm.Data(string.Join("\n", lines));
        });

        public Task<string> AppiumGetLogBuffer(Guid deviceId) => Locked(() => string.Join("\n", _farm.Device(deviceId).AppiumLog));

        public Task<IDeviceAccessTicket> RetainDevice(Guid deviceId) => Locked(() =>
        {
            var device = _farm.Device(deviceId);

            if (device.RetainedById != null && device.RetainedById != User.Id)
            {
                throw new InvalidOperationException($"{device.Name} is retained by {device.RetainedByDisplayName}.");
            }

            if (!device.Enabled || device.Deleted || device.Availability == DeviceAvailabilityStatus.Unavailable)
            {
                throw new InvalidOperationException($"{device.Name} is not available.");
            }

            var ticket = ServiceObjectFactory.New<IDeviceAccessTicket>();
            ticket.Serial = _farm.Retain(device, User).Serial;
            ticket.Device = Farm.Copy<IDeviceDescription>(device);
            ticket.DeviceVendorUniqueIdentifier = device.VendorUniqueIdentifier;
            ticket.GatewayPort = _farm.Gateway.Port;
            return ticket;
        });

        public Task<INull> ReleaseDevice(Guid deviceId) => Locked(() =>
        {
            var device = _farm.Device(deviceId);

            if (device.RetainedById != null && device.RetainedById != User.Id)
            {
                throw new InvalidOperationException($"{device.Name} is retained by {device.RetainedByDisplayName}.");
            }

            _farm.Release(device, User);
        });

        public Task<INull> RebootDevice(Guid deviceId) => Locked(() => _farm.Record("Rebooted", User, _farm.Device(deviceId), null, "Device rebooted."));

        public Task<INull> UpdateDeviceName(Guid deviceId, string name) => Locked(() =>
        {
            var device = _farm.Device(deviceId);
            _farm.Record("Renamed", User, device, null, $"{device.Name} renamed to {name}.");
            device.Name = name;
        });

        public Task<INull> EnableDevice(Guid deviceId) => Locked(() =>
        {
            var device = _farm.Device(deviceId);
            device.Enabled = true;
            _farm.Record("Enabled", User, device, null, "Device enabled.");
        });

        public Task<INull> DisableDevice(Guid deviceId) => Locked(() =>
        {
            var device = _farm.Device(deviceId);
            device.Enabled = false;
            _farm.Record("Disabled", User, device, null, "Device disabled.");
        });

        public Task<INull> ResetDevice(Guid deviceId, bool? uninstallAll, bool? reboot) => Locked(() =>
        {
            var device = _farm.Device(deviceId);

            if (device.RetainedById != null)
            {
                _farm.Release(device, User);
            }

            if (uninstallAll == true)
            {
                device.Installed.Clear();
            }

            _farm.Record("Reset", User, device, null, "Device reset" + (uninstallAll == true ? ", apps uninstalled" : "") + (reboot == true ? ", rebooted" : "") + ".");
        });

        public Task<string> GetMyApiToken(bool createNew) => Locked(() =>
        {
            if (createNew)
            {
                User.ApiKey = Guid.NewGuid().ToString();
            }

            return User.ApiKey;
        });

        public Task<string> CreateAccessTokenForSessionToken(string sessionToken) => Locked(() =>
        {
            if (!_farm.Sessions.TryGetValue(sessionToken ?? "", out var userId) || userId != User.Id)
            {
                throw new UnauthorizedAccessException("Unknown session.");
            }

            var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            _farm.AccessTokens[token] = sessionToken;
            return token;
        });

        public Task<IUser[]> QueryUsers(IQueryCriteria[] criteria, IQueryOption[] options) => Locked(() =>
        {
            return _farm.Users
                .Where(u => (criteria ?? new IQueryCriteria[0]).All(c => string.Equals(Convert.ToString(typeof(UserRecord).GetProperty(c.Field)?.GetValue(u)), c.Value, StringComparison.OrdinalIgnoreCase)))
                .Select(u => Farm.Copy<IUser>(u))
                .ToArray();
        });

        public Task<IOperationResult> UpdateUser(IUser user, string password) => Locked(() =>
        {
            var record = _farm.Users.FirstOrDefault(u => u.Id == user.Id);

            if (record == null || string.IsNullOrEmpty(password))
            {
                return Farm.Result(false, record == null ? "Unknown user." : "The password cannot be empty.");
            }

            record.Password = password;
            _farm.Record("PasswordChanged", User, null, null, $"Password of {record.UserName} changed.");
            return Farm.Result(true, null);
        });

        public Task<IOperationResult<string[]>> UserImport(IUserExport[] users) => Locked(() =>
        {
            var lines = new List<string>();

            foreach (var import in users ?? new IUserExport[0])
            {
                if (string.IsNullOrWhiteSpace(import.UserName))
                {
                    lines.Add("Skipped a user without a user name.");
                    continue;
                }

                var record = _farm.Users.FirstOrDefault(u => string.Equals(u.UserName, import.UserName, StringComparison.OrdinalIgnoreCase));

                if (record == null)
                {
                    record = new UserRecord { Id = Guid.NewGuid(), UserName = import.UserName, ApiKey = Guid.NewGuid().ToString() };
                    _farm.Users.Add(record);
                    lines.Add($"Created user {import.UserName}.");
                }
                else
                {
                    lines.Add($"Updated user {import.UserName}.");
                }

                record.DisplayName = import.DisplayName ?? record.DisplayName ?? import.UserName;
                record.Password = string.IsNullOrEmpty(import.Password) ? record.Password : import.Password;
                _farm.Record("UserImported", User, null, null, lines.Last());
            }

            return Farm.Data(lines.ToArray());
        });

        public Task<IOperationResult<IUserExport[]>> UserExport() => Locked(() =>
        {
            return Farm.Data(_farm.Users.Select(u => Farm.Copy<IUserExport>(u)).Select(u =>
            {
                u.Password = null;
                return u;
            }).ToArray());
        });

        public Task<IEventHistory> GetEventHistory(IEventHistoryRequest request) => Locked(() =>
        {
            var history = ServiceObjectFactory.New<IEventHistory>();
            history.Events = _farm.Events
                .Where(e => (request.FromDate == null || e.Date >= request.FromDate) && (request.ToDate == null || e.Date < request.ToDate.Value.AddDays(1)))
                .Where(e => request.InvolvesUserId == null || e.UserId == request.InvolvesUserId)
                .Where(e => request.DeviceId == null || e.DeviceId == request.DeviceId)
                .Where(e => request.ApplicationId == null || e.ApplicationId == request.ApplicationId)
                .Where(e => (!request.RequireUser || e.UserId != null) && (!request.RequireDevice || e.DeviceId != null) && (!request.RequireApplication || e.ApplicationId != null))
                .Select(e => Farm.Copy<IEventHistoryEntry>(e))
                .ToArray();
            return history;
        });

        /// <summary>
        /// Gets the spans during which users retained devices, cut to the span of the request; a device still held
        /// counts until now.
        /// </summary>
        public Task<IDeviceUsageSummary[]> GetDeviceUsageSummary(IEventHistoryRequest request) => Locked(() =>
        {
            var from = request.FromDate ?? DateTime.MinValue;
            var to = request.ToDate?.AddDays(1) ?? DateTime.MaxValue;

            return _farm.Usage
                .Where(u => (request.InvolvesUserId == null || u.UserId == request.InvolvesUserId) && (request.DeviceId == null || u.DeviceId == request.DeviceId))
                .Select(u => new { Usage = u, Start = u.StartDate > from ? u.StartDate : from, End = (u.EndDate ?? DateTime.UtcNow) < to ? u.EndDate ?? DateTime.UtcNow : to })
                .Where(u => u.Start <= u.End)
                .Select(u =>
                {
                    var summary = Farm.Copy<IDeviceUsageSummary>(u.Usage);
                    summary.StartDate = u.Start;
                    summary.EndDate = u.End;
                    summary.Minutes = Math.Round((u.End - u.Start).TotalMinutes, 2);
                    return summary;
                })
                .ToArray();
        });

        public Task<IGateway[]> GatewayList() => Locked(() =>
        {
            return _farm.Gateways.Select(g =>
            {
                var gateway = ServiceObjectFactory.New<IGateway>();
                gateway.Id = g.Id;
                gateway.PairingRequest = ServiceObjectFactory.New<IGatewayPairingRequest>();
                gateway.PairingRequest.Name = g.Name;
                gateway.PairingRequest.PublicPort = g.Port;
                gateway.UsbHubList = g.UsbHubs.Select(h =>
                {
                    var hub = Farm.Copy<IUsbHub>(h);
                    hub.Uptime = TimeSpan.FromSeconds(Math.Floor((DateTime.UtcNow - h.BootTime).TotalSeconds));
                    hub.Devices = h.Ports.Select(p =>
                    {
                        var port = Farm.Copy<IUsbHubDevice>(p);
                        port.UsbHubPortNumber = p.Port;
                        port.SerialNumber = p.DeviceSerialNumber;
                        port.Milliamps = p.State == UsbHubPortState.NoDevice || p.DeviceSerialNumber == null ? 0 : p.State == UsbHubPortState.Locked ? 1000 : 500;
                        port.ChargingTime = p.State == UsbHubPortState.Locked ? TimeSpan.FromSeconds(Math.Floor((DateTime.UtcNow - p.Since).TotalSeconds)) : TimeSpan.Zero;
                        return port;
                    }).ToArray();
                    return hub;
                }).ToArray();
                return gateway;
            }).ToArray();
        });

        public Task<INull> UsbHubSetDeviceState(Guid deviceId, UsbHubPortState state) => Locked(() =>
        {
            var device = _farm.Device(deviceId);
            var hub = _farm.Gateways.SelectMany(g => g.UsbHubs).FirstOrDefault(h => h.Ports.Any(p => p.DeviceSerialNumber == device.SerialNumber))
                ?? throw new InvalidOperationException($"{device.Name} is not attached to a USB hub.");
            SetPortState(hub, hub.Ports.First(p => p.DeviceSerialNumber == device.SerialNumber), state);
        });

        public Task<INull> UsbHubSetDeviceState(string usbHubSerialNumber, int usbHubPortNumber, UsbHubPortState state) => Locked(() =>
        {
            var hub = FindHub(usbHubSerialNumber);
            SetPortState(hub, hub.Ports.FirstOrDefault(p => p.Port == usbHubPortNumber)
                ?? throw new ArgumentOutOfRangeException(nameof(usbHubPortNumber), usbHubPortNumber, $"USB hub {usbHubSerialNumber} has no such port."), state);
        });

        public Task<INull> UsbHubReboot(string usbHubSerialNumber) => Locked(() =>
        {
            FindHub(usbHubSerialNumber).BootTime = DateTime.UtcNow;
            _farm.Record("UsbHubRebooted", User, null, null, $"USB hub {usbHubSerialNumber} rebooted.");
        });

        private UsbHubRecord FindHub(string serialNumber)
        {
            return _farm.Gateways.SelectMany(g => g.UsbHubs).FirstOrDefault(h => h.SerialNumber == serialNumber)
                ?? throw new ArgumentOutOfRangeException(nameof(serialNumber), serialNumber, "Unknown USB hub.");
        }

        private void SetPortState(UsbHubRecord hub, PortRecord port, UsbHubPortState state)
        {
            port.State = state;
            port.Since = DateTime.UtcNow;
            var device = _farm.Devices.FirstOrDefault(d => d.SerialNumber == port.DeviceSerialNumber);
            _farm.Record("UsbHubPortState", User, device, null, $"USB hub {hub.SerialNumber} port {port.Port} set to {state}.");
        }
    }
}
