// Stand-in for the DeviceConnect Hub's state: the farm's users, devices, apps, gateway and USB hubs, seeded from
// farm.json and kept in memory. Each act on a device is written to the device's log and to the event history.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BeldaRen.AirStream.Gateway.Protocol;
using BeldaRen.AirStream.Hub.Protocol;
using BeldaRen.AirStream.Protocol;
using Newtonsoft.Json;

namespace DeviceConnectServer
{
    public class UserRecord
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public string ApiKey { get; set; }
    }

    public class DeviceRecord
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FriendlyModel { get; set; }
        public string Model { get; set; }
        public DeviceOperatingSystem OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public string SerialNumber { get; set; }
        public string VendorUniqueIdentifier { get; set; }
        public string Manufacturer { get; set; }
        public string MacAddress { get; set; }
        public string VendorDeviceName { get; set; }
        public DeviceBatteryStatus BatteryStatus { get; set; }
        public int BatteryPercentCharged { get; set; }
        public long DiskSpace { get; set; }
        public long DiskSpaceUsed { get; set; }
        public DeviceAvailabilityStatus Availability { get; set; }
        public bool Enabled { get; set; }
        public bool Deleted { get; set; }
        public string Location { get; set; }
        public int? SlotNumber { get; set; }
        public Guid? RetainedById { get; set; }
        public string RetainedByDisplayName { get; set; }

        /// <summary>The user name that farm.json says holds the device.</summary>
        public string RetainedBy { get; set; }

        /// <summary>The loopback address at which this machine plays the device.</summary>
        public string Address { get; set; }

        public List<Guid> Installed { get; } = new List<Guid>();
        public List<string> Log { get; } = new List<string>();
        public List<string> AppiumLog { get; } = new List<string>();
    }

    public class AppRecord
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public string ApplicationIdentifier { get; set; }
        public DeviceOperatingSystem OperatingSystem { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string BuildVersion { get; set; }
        public int VersionCounter { get; set; }
        public string MinimumOperatingSystemVersion { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool Enabled { get; set; }
        public int RemotePort { get; set; }
        public byte[] Data { get; set; }
    }

    public class PortRecord
    {
        public int Port { get; set; }
        public string DeviceSerialNumber { get; set; }
        public UsbHubPortState State { get; set; }
        public int ChargingProfile { get; set; }
        public DateTime Since { get; set; } = DateTime.UtcNow;
    }

    public class UsbHubRecord
    {
        public string SerialNumber { get; set; }
        public string Firmware { get; set; }
        public double FiveVoltNow { get; set; }
        public DateTime BootTime { get; set; } = DateTime.UtcNow;
        public List<PortRecord> Ports { get; set; } = new List<PortRecord>();
    }

    public class GatewayRecord
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Port { get; set; }
        public List<UsbHubRecord> UsbHubs { get; set; } = new List<UsbHubRecord>();
    }

    public class EventRecord
    {
        public DateTime Date { get; set; }
        public string EventType { get; set; }
        public Guid? UserId { get; set; }
        public string UserName { get; set; }
        public Guid? DeviceId { get; set; }
        public string DeviceName { get; set; }
        public Guid? ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public string Message { get; set; }
    }

    public class UsageRecord
    {
        public Guid DeviceId { get; set; }
        public string DeviceName { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class TicketRecord
    {
        public long Serial { get; set; }
        public Guid DeviceId { get; set; }
        public Guid UserId { get; set; }
    }

    public class Farm
    {
        public readonly object Lock = new object();

        public int WebPort { get; set; } = 80;
        public List<UserRecord> Users { get; set; } = new List<UserRecord>();
        public List<DeviceRecord> Devices { get; set; } = new List<DeviceRecord>();
        public List<GatewayRecord> Gateways { get; set; } = new List<GatewayRecord>();

        [JsonIgnore] public List<AppRecord> Apps { get; } = new List<AppRecord>();
        [JsonIgnore] public List<EventRecord> Events { get; } = new List<EventRecord>();
        [JsonIgnore] public List<UsageRecord> Usage { get; } = new List<UsageRecord>();
        [JsonIgnore] public List<TicketRecord> Tickets { get; } = new List<TicketRecord>();
        [JsonIgnore] public Dictionary<string, Guid> Sessions { get; } = new Dictionary<string, Guid>();
        [JsonIgnore] public Dictionary<string, string> AccessTokens { get; } = new Dictionary<string, string>();

        public static Farm Load(string path)
        {
            var farm = JsonConvert.DeserializeObject<Farm>(File.ReadAllText(path));

            foreach (var device in farm.Devices)
            {
                farm.Record("Connected", null, device, null, "Device connected to " + farm.Gateways[0].Name + ".");

                var holder = farm.Users.FirstOrDefault(u => u.UserName == device.RetainedBy);
                if (holder != null)
                {
                    farm.Retain(device, holder);
                }
            }

            return farm;
        }

        public GatewayRecord Gateway => Gateways[0];

        public DeviceRecord Device(Guid id)
        {
            return Devices.FirstOrDefault(d => d.Id == id) ?? throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown device.");
        }

        public AppRecord App(Guid id)
        {
            return Apps.FirstOrDefault(a => a.Id == id) ?? throw new ArgumentOutOfRangeException(nameof(id), id, "Unknown application.");
        }

        public UserRecord User(Guid id)
        {
            return Users.First(u => u.Id == id);
        }

        public void Record(string eventType, UserRecord user, DeviceRecord device, AppRecord app, string message)
        {
            var now = DateTime.UtcNow;
            Events.Add(new EventRecord
            {
                Date = now, EventType = eventType, Message = message,
                UserId = user?.Id, UserName = user?.UserName,
                DeviceId = device?.Id, DeviceName = device?.Name,
                ApplicationId = app?.Id, ApplicationName = app?.DisplayName
            });

            device?.Log.Add($"{now:yyyy-MM-dd HH:mm:ss} {eventType}: {message}");
        }

        public TicketRecord Retain(DeviceRecord device, UserRecord user)
        {
            if (device.RetainedById == null)
            {
                Usage.Add(new UsageRecord { DeviceId = device.Id, DeviceName = device.Name, UserId = user.Id, UserName = user.UserName, StartDate = DateTime.UtcNow });
                Record("Retained", user, device, null, $"Retained by {user.DisplayName}.");
            }

            device.RetainedById = user.Id;
            device.RetainedByDisplayName = user.DisplayName;

            var ticket = new TicketRecord { Serial = Tickets.Count + 1, DeviceId = device.Id, UserId = user.Id };
            Tickets.Add(ticket);
            return ticket;
        }

        public void Release(DeviceRecord device, UserRecord user)
        {
            foreach (var span in Usage.Where(u => u.DeviceId == device.Id && u.EndDate == null))
            {
                span.EndDate = DateTime.UtcNow;
            }

            device.RetainedById = null;
            device.RetainedByDisplayName = null;
            Record("Released", user, device, null, $"Released by {user.DisplayName}.");
        }

        /// <summary>
        /// Makes a data object of the interface from a record, copying the properties of the same names.
        /// </summary>
        public static T Copy<T>(object record)
        {
            var copy = ServiceObjectFactory.New<T>();
            var properties = _copies.GetOrAdd(Tuple.Create(record.GetType(), copy.GetType()), types => types.Item2.GetProperties()
                .Select(p => Tuple.Create(types.Item1.GetProperty(p.Name), p))
                .Where(p => p.Item1 != null && p.Item2.PropertyType.IsAssignableFrom(p.Item1.PropertyType))
                .ToArray());

            foreach (var property in properties)
            {
                property.Item2.SetValue(copy, property.Item1.GetValue(record));
            }

            return copy;
        }

        private static readonly ConcurrentDictionary<Tuple<Type, Type>, Tuple<PropertyInfo, PropertyInfo>[]> _copies =
            new ConcurrentDictionary<Tuple<Type, Type>, Tuple<PropertyInfo, PropertyInfo>[]>();

        public static IOperationResult Result(bool success, string message, bool recoverable = false)
        {
            var result = ServiceObjectFactory.New<IOperationResult>();
            result.IsSuccess = success;
            result.Message = message;
            result.Recoverable = recoverable;
            return result;
        }

        public static IOperationResult<T> Data<T>(T data, string message = null)
        {
            var result = ServiceObjectFactory.New<IOperationResult<T>>();
            result.IsSuccess = true;
            result.Message = message;
            result.Data = data;
            return result;
        }
    }
}
