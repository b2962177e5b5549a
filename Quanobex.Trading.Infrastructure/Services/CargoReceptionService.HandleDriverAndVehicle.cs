/*
 * Fills in the driver and vehicle of a cargo manifest from a reception input in one of three ways:
 * link an existing driver by id, register or revive a driver found by person id or name, or keep a
 * free-text driver name and plate on the manifest. Changes are only staged on the shared
 * _dbContext and nothing here saves them, so the caller must persist them afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Quanobex.Shared.Application.DTOs;
using Quanobex.Trading.Application.DTOs.CargoReceptions;
using Quanobex.Trading.Application.Interfaces;
using Quanobex.Trading.Core.Entities;
using Quanobex.Trading.Core.Enums;
using Quanobex.Trading.Application.DTOs.Settings;
namespace Quanobex.Trading.Infrastructure.Services;

public partial class CargoReceptionService : ICargoReceptionService
{
 private async Task HandleDriverAndVehicleAsync(CargoManifest manifest, CreateCargoReceptionDto input, CancellationToken cancellationToken)
 {
 // Both free-text fields are cleared first, so only the fallback branch can leave them set.
 manifest.TemporaryDriverName = null;
 manifest.TemporaryVehiclePlate = null;

 if (input.DriverId > 0)
 {
 manifest.DriverId = input.DriverId;
 if (!string.IsNullOrWhiteSpace(input.VehiclePlate))
 {
 var driver = await _dbContext.Drivers
 .Include(d => d.DefaultVehicles)
 .FirstOrDefaultAsync(d => d.Id == input.DriverId, cancellationToken);
 if (driver != null)
 {
 // Only the driver's first default vehicle is reused, and its plate and type are overwritten, so
 // the stored vehicle itself changes, not just this manifest.
 var vehicle = driver.DefaultVehicles.FirstOrDefault();
 if (vehicle != null)
 {
 vehicle.PlateNumber = input.VehiclePlate;
 // The existing type is kept unless a positive type id is supplied.
 if (input.VehicleTypeId > 0) vehicle.VehicleTypeId = input.VehicleTypeId;
 manifest.VehicleId = vehicle.Id;
 }
 else
 {
 var newVehicle = new Vehicle
 {
 PlateNumber = input.VehiclePlate,
 VehicleTypeId = input.VehicleTypeId > 0 ? input.VehicleTypeId : null,
 DefaultDriver = driver
 };
 _dbContext.Vehicles.Add(newVehicle);
 driver.DefaultVehicles.Add(newVehicle);
 manifest.Vehicle = newVehicle;
 }
 }
 }
 }
 else if (input.AutoRegisterDriver && (!string.IsNullOrWhiteSpace(input.TemporaryDriverName) || input.DriverPersonId > 0))
 {
 Person? existingPerson = null;
 Driver? driver;

 // A person id takes precedence over the name. The name lookup needs an exact FullName match and
 // takes the first hit. IgnoreQueryFilters lets soft-deleted persons be found, and they are
 // revived below.
 if (input.DriverPersonId > 0)
 {
 existingPerson = await _dbContext.Persons
 .IgnoreQueryFilters()
 .Include(p => p.DriverRole)
 .Include(p => p.ShipperRole).ThenInclude(s => s.Sources)
 .FirstOrDefaultAsync(p => p.Id == input.DriverPersonId, cancellationToken);
 }
 else
 {
 var driverName = input.TemporaryDriverName ?? string.Empty;
 existingPerson = await _dbContext.Persons
 .IgnoreQueryFilters()
 .Include(p => p.DriverRole)
 .Include(p => p.ShipperRole).ThenInclude(s => s.Sources)
 .FirstOrDefaultAsync(p => p.FullName == driverName, cancellationToken);
 }

 if (existingPerson != null)
 {
 if (existingPerson.IsDeleted)
 existingPerson.IsDeleted = false;

 driver = existingPerson.DriverRole;
 if (driver == null)
 {
 driver = await _dbContext.Drivers
 .IgnoreQueryFilters()
 .FirstOrDefaultAsync(d => d.PersonId == existingPerson.Id, cancellationToken);
 }

 if (driver != null)
 {
 if (driver.IsDeleted)
 driver.IsDeleted = false;
 driver.IsIncoming = true;
 }
 else
 {
 driver = new Driver
 {
 PersonId = existingPerson.Id,
 IsIncoming = true,
 IsOutgoing = false,
 };
 _dbContext.Drivers.Add(driver);
 }

 // The person is marked unsynced. A missing LegacyId is borrowed from the first shipper source
 // that has a positive LegacyPersonId.
 existingPerson.IsSyncedToLegacy = false;
 if (existingPerson.LegacyId <= 0)
 {
 var source = existingPerson.ShipperRole?.Sources.FirstOrDefault(s => s.LegacyPersonId > 0);
 if (source != null)
 {
 existingPerson.LegacyId = source.LegacyPersonId ?? default;
 }
 }
 }
 else
 {
 var fullName = input.TemporaryDriverName ?? string.Empty;
 var newPerson = new Person
 {
 FullName = fullName,
 LegacyId = 0,
 IsSyncedToLegacy = false,
 };

 driver = new Driver
 {
 Person = newPerson,
 IsIncoming = true,
 IsOutgoing = false,
 };

 _dbContext.Persons.Add(newPerson);
 }

 manifest.Driver = driver;

 // Unlike the driver-id branch, this always creates a new vehicle, even when an existing driver
 // was found.
 if (!string.IsNullOrWhiteSpace(input.VehiclePlate))
 {
 var vehicle = new Vehicle
 {
 PlateNumber = input.VehiclePlate,
 VehicleTypeId = input.VehicleTypeId > 0 ? input.VehicleTypeId : null,
 DefaultDriver = driver
 };
 _dbContext.Vehicles.Add(vehicle);
 manifest.Vehicle = vehicle;
 }
 }
 else
 {
 // Reached when there is no driver id and auto-registration is off or has neither a name nor a
 // person id. A blank plate is stored as null.
 manifest.DriverId = null;
 manifest.VehicleId = null;
 manifest.TemporaryDriverName = input.TemporaryDriverName;
 manifest.TemporaryVehiclePlate = string.IsNullOrWhiteSpace(input.VehiclePlate) ? null : input.VehiclePlate;
 }
 }
}
