/*
 * Pushes one device's access-control data from the Genetec security system into that device
 * through the SyncDevice it was built with. SynchronizeAsync reads each kind of entity for the
 * device's ID from the repository, maps it to a device-side model and commits it. The order is
 * doors, schedules, access levels, access groups, then users. Items that others refer to go first:
 * levels carry door and schedule IDs, groups carry level IDs and users carry group IDs. Card
 * credentials become fixed-width hexadecimal strings by packing their numeric fields into one big
 * integer whose field widths come from the wiegandFormats table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;

using Genetec.Sdk;
using Genetec.Sdk.Credentials;
using Genetec.Sdk.Entities;

using TorvinixDeviceSyncer.Mappers;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;

using Logger = Genetec.Sdk.Diagnostics.Logging.Core.Logger;

namespace TorvinixDeviceSyncer.Services;

/// <summary>
/// Holds no mutable state of its own: every call works from the injected repository and the target
/// device, and each sync run reads fresh data from the repository.
/// </summary>
internal class GscSynchronizer : IGscSynchronizer
{
    /// <summary>
    /// Source of every Genetec entity and of every device-side numeric ID; the code treats an ID of
    /// 0 from the repository as "no mapping exists".
    /// </summary>
    private readonly IGscRepository _repository;
    private readonly Logger        _logger;
    /// <summary>
    /// Target of every commit; its DeviceID also selects which doors, schedules, rules and
    /// cardholders the repository returns.
    /// </summary>
    private readonly SyncDevice    _syncDevice;

    public GscSynchronizer(SyncDevice syncDevice, IGscRepository repository)
    {
        _repository = repository;
        _logger     = Logger.CreateInstanceLogger(this);
        _syncDevice = syncDevice;
    }

    /// <summary>
    /// Runs all work synchronously and returns an already completed task, so awaiting it adds no
    /// concurrency. An exception thrown by a commit or a door or rule lookup ends the run, and
    /// later entity kinds are not sent.
    /// </summary>
    public Task SynchronizeAsync()
    {
        _logger.TraceInformation("Sync Started");
        // The door sequence is lazy, so each door is mapped right before it is committed, and
        // doors with no mapping are skipped.
        foreach (var deviceDoor in GetDeviceDoorsToSync())
        {
            _logger.TraceDebug($"Door To be commited: {deviceDoor.Id} with Name {deviceDoor.Name}");

            _syncDevice.CommitDoor(deviceDoor);
        }

        foreach (var deviceSchedule in GetSchedulesToSync())
        {
            _logger.TraceDebug($"Schedule to commited: {deviceSchedule.Id}");
            _syncDevice.CommitSchedule(deviceSchedule);
        }

        // accessRules is a deferred query and is enumerated twice below: once for levels and once
        // for groups. The repository lookups and level objects are rebuilt on each pass.
        var accessRules = GetAccessRulesToSync();
        // Flattens the levels of every rule; a door and schedule pair used by two rules yields the
        // same level ID and is committed once per rule.
        foreach (var deviceAccessLevel in accessRules.SelectMany(x => x.AccessLevels))
        {
            _logger.TraceDebug($"Access Level to be commited: {deviceAccessLevel.Id}");
            _syncDevice.CommitAccessLevel(deviceAccessLevel);
        }

        // Each access rule becomes one access group with the rule's ID and the IDs of its levels.
        // For example, a rule whose levels are 703 and 1205 produces a group that lists [703,
        // 1205].
        foreach (var deviceAccessGroup in accessRules.Select(accessRule => new DeviceAccessGroup(accessRule.AccessRuleId)
                                                         {
                                                             Name = accessRule.Name,
                                                             AccessLevels =
                                                                 accessRule.AccessLevels
                                                                           .Select(accessLevel => accessLevel.Id)
                                                                           .ToArray()
                                                         }))
        {
            _logger.TraceDebug($"Access Group: {deviceAccessGroup.Id}");

            _syncDevice.CommitAccessGroup(deviceAccessGroup);
        }

        // GetCardholdersToSync returns an already built list, so the Count call and the batching
        // below do not repeat the cardholder mapping.
        var users = GetCardholdersToSync();
        _logger.TraceDebug($"Cardholder count: {users.Count()}");
        // Groups users by index / 1000, so 2,500 users commit in batches of 1,000, 1,000 and 500,
        // with a log line after each batch.
        foreach (var batch in users.Select((user, index) => new { user, index })
                                   .GroupBy(x => x.index / 1000)
                                   .Select(group => group.Select(x => x.user)))
        {
            foreach (var user in batch)
            {
                _syncDevice.CommitUser(user);
            }

            _logger.TraceDebug($"Processed batch of {batch.Count()} cardholders.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a DeviceDoor for each Genetec door on this device. The door's own Guid gives the
    /// device-side door ID, and its entry, exit, relay, sensor and exit-button devices give the
    /// wiring.
    /// </summary>
    private IEnumerable<DeviceDoor> GetDeviceDoorsToSync()
    {
        var doorList = _repository.GetDoorsByDevice(_syncDevice.DeviceID);
        _logger.TraceDebug($"Doors from Sync: {doorList.Count}");

        // Doors whose device-side ID is 0 are logged, mapped to null and removed by the trailing
        // Where.
        return doorList.Select(doorKvp =>
        {
            var doorId = _repository.GetTorvinixDoorId(doorKvp.Key);
            if (doorId == 0)
            {
                _logger.TraceError($"No Torvinix Door Id found for Genetec Door Id {doorKvp.Key}");
                return null;
            }

            // A missing entry or exit device gives ID 0; otherwise the ID comes from that device's
            // info. The lookup runs twice for each side.
            var entryDeviceId = _repository.GetEntryDevice(doorKvp.Value) == null
                                    ? 0
                                    : _repository.GetEntryDevice(doorKvp.Value)!.GetDeviceInfo().DeviceId;
            var exitDeviceId = _repository.GetExitDevice(doorKvp.Value) == null
                                   ? 0
                                   : _repository.GetExitDevice(doorKvp.Value)!.GetDeviceInfo().DeviceId;

            // Whether the exit reader sits on this device changes which sensor and exit-button
            // devices the repository returns.
            var isExitDeviceOnDevice = exitDeviceId == _syncDevice.DeviceID;

            // Relay, sensor and exit button are only filled when their device info exists and has
            // a positive DeviceId; otherwise they stay null. Sensor and button ports come from the
            // input-port parser, while the relay uses the output-port parser.
            var relayDeviceInfo = _repository.GetRelayDevice(doorKvp.Value)?
                                             .GetDeviceInfo();
            var sensorDeviceInfo = _repository.GetSensorDevice(doorKvp.Value, isExitDeviceOnDevice)?
                                              .GetDeviceInfo();
            var exitButtonDeviceInfo = _repository.GetExitButtonDevice(doorKvp.Value, isExitDeviceOnDevice)?
                                                  .GetDeviceInfo();

            // A relock delay of 0 or less becomes an auto-lock timeout of 1, so a 0 s delay is
            // sent as 1 and a 5 s delay as 5. HeldOpenTimeout is the held-open trigger time only
            // while that event is active, otherwise 0. InstantLock is 1 when the door relocks on
            // close.
            var deviceDoor = new DeviceDoor(doorId)
                             {
                                 Name = doorKvp.Value.Name,

                                 EntryDeviceID = entryDeviceId,
                                 ExitDeviceID  = exitDeviceId,

                                 Relay = relayDeviceInfo is { DeviceId: > 0 }
                                             ? new DeviceDoorRelay
                                               {
                                                   DeviceID = relayDeviceInfo.DeviceId,
                                                   Port     = relayDeviceInfo.ParseOutputPort()
                                               }
                                             : null,

                                 Sensor = sensorDeviceInfo is { DeviceId: > 0 }
                                              ? new DeviceDoorSensor
                                                {
                                                    DeviceID   = sensorDeviceInfo.DeviceId,
                                                    Port       = sensorDeviceInfo.ParseInputPort(),
                                                    SwitchType = 1
                                                }
                                              : null,

                                 ExitButton = exitButtonDeviceInfo is { DeviceId: > 0 }
                                                  ? new DeviceExitButton
                                                    {
                                                        DeviceID   = exitButtonDeviceInfo.DeviceId,
                                                        Port       = exitButtonDeviceInfo.ParseInputPort(),
                                                        SwitchType = 1
                                                    }
                                                  : null,

                                 AutoLockTimeout = doorKvp.Value.RelockDelayInSeconds <= 0
                                                       ? 1
                                                       : doorKvp.Value.RelockDelayInSeconds,
                                 HeldOpenTimeout  = (uint)(doorKvp.Value.DoorHeld.IsActive ? doorKvp.Value.DoorHeld.TriggerTime : 0),
                                 InstantLock      = (byte)(doorKvp.Value.RelockOnClose ? 1 : 0),
                                 UnlockFlags      = 0,
                                 LockFlags        = 0,
                                 UnconditionalLock = 1
                             };
            return deviceDoor;
        }).Where(deviceDoor => deviceDoor != null);
    }

    /// <summary>
    /// Returns no schedules when the device has none; otherwise ScheduleMapper converts the list,
    /// using the repository and logger for lookups and messages.
    /// </summary>
    private IEnumerable<DeviceSchedule> GetSchedulesToSync()
    {
        var scheduleList = _repository.GetSchedulesByDevice(_syncDevice.DeviceID);

        if (scheduleList.Count == 0)
        {
            _logger.TraceDebug("No Schedules found for the device");

            return Enumerable.Empty<DeviceSchedule>();
        }

        return ScheduleMapper.MapFromGenetecSchedulesToDeviceSchedules(scheduleList, _repository, _logger);
    }

    /// <summary>
    /// Maps each access rule for this device to a DeviceAccessRule. It holds one access level for
    /// each door of the rule that is also on this device.
    /// </summary>
    private IEnumerable<DeviceAccessRule> GetAccessRulesToSync()
    {
        var deviceAccessRuleKvpList = _repository.GetAccessRulesByDevice(_syncDevice.DeviceID);
        _logger.TraceDebug($"Access Rule count {deviceAccessRuleKvpList.Count}");
        // The device's door set is used to drop rule doors that belong to other devices, so levels
        // never name a door this device does not hold.
        var deviceDoors = _repository.GetDoorsByDevice(_syncDevice.DeviceID);
        return deviceAccessRuleKvpList.Select(accessRuleKvp =>
        {
            var accessRuleId = _repository.GetTorvinixAccessGroupId(accessRuleKvp.Key);

            // The door list is materialized because it is read both by the logging loop and by the
            // level mapping.
            var doors = _repository.GetGenetecDoorsByAccessRule(accessRuleKvp.Key).Where(door => deviceDoors.ContainsKey(door.Guid)).ToList();
            _logger.TraceDebug($"Door count {doors.Count}");
            // Logs the device-side door and schedule IDs for each kept door. This only writes to
            // the log and does not change the result.
            foreach (var genetecDoor in doors)
            {
                var doorId = _repository.GetTorvinixDoorId(genetecDoor.Guid);
                var scheId = _repository.GetTorvinixScheduleId(accessRuleKvp.Value.ScheduleGuid);
                _logger.TraceDebug($"Door: {doorId} - {scheId}");
            }

            // Rules with no device-side group ID are returned as null and filtered out, after
            // their doors were logged.
            if (accessRuleId == 0)
            {
                return null;
            }

            var deviceAccessRule = new DeviceAccessRule
                                   {
                                       AccessRuleId = accessRuleId,
                                       Name         = accessRuleKvp.Value.Name,
                                       AccessLevels = doors.Select(x =>
                                                           {
                                                               uint deviceScheduleId;
                                                               // A schedule named "always", in any letter case,
                                                               // maps to device schedule 1. Any other schedule is
                                                               // looked up by the rule's ScheduleGuid.
                                                               if (accessRuleKvp.Value.Schedule.Name.ToUpper().Equals("ALWAYS"))
                                                               {
                                                                   deviceScheduleId = 1;
                                                               }
                                                               else
                                                               {
                                                                   deviceScheduleId =
                                                                       _repository
                                                                           .GetTorvinixScheduleId(accessRuleKvp
                                                                               .Value.ScheduleGuid);
                                                               }

                                                               // Level ID is (door ID × 100 + schedule ID) modulo
                                                               // 32768. Door 7 with schedule 3 gives 703. Door 400
                                                               // with schedule 5 gives 40005 % 32768 = 7237.
                                                               // Different pairs can therefore share an ID.
                                                               var deviceAccessLevelId =
                                                                   (_repository.GetTorvinixDoorId(x.Guid) * 100 + deviceScheduleId) %
                                                                   32768;
                                                               // Each level has exactly one door schedule: the
                                                               // single door x with the schedule chosen above.
                                                               var deviceDoorSchedule = new[] { x }.Select(door =>
                                                               {
                                                                   return new DoorSchedule
                                                                          {
                                                                              DoorId =
                                                                                  _repository.GetTorvinixDoorId(door
                                                                                      .Guid),
                                                                              ScheduleId = deviceScheduleId
                                                                          };
                                                               });

                                                               return new DeviceAccessLevel(deviceAccessLevelId)
                                                                      {
                                                                          Name = $"Access Level - {deviceAccessLevelId}",
                                                                          DoorSchedules = deviceDoorSchedule.ToArray()
                                                                      };
                                                           })
                                                          .ToArray()
                                   };

            return deviceAccessRule;
        }).Where(deviceAccessRule => deviceAccessRule != null);
    }

    /// <summary>
    /// Splits the dictionary into dictionaries of at most batchSize entries, in enumeration order.
    /// For 2,500 entries and size 1,000, index / batchSize gives groups 0, 1 and 2 of sizes 1,000,
    /// 1,000 and 500. A batchSize of 0 throws DivideByZeroException.
    /// </summary>
    public IEnumerable<IDictionary<Guid, Cardholder>> GetCardholdersInBatches(IReadOnlyDictionary<Guid, Cardholder> cardholders,
                                                                              int                                  batchSize)
    {
        return cardholders.Select((kvp, index) => new { kvp.Key, kvp.Value, index })
                          .GroupBy(x => x.index / batchSize)
                          .Select(group => group.ToDictionary(x => x.Key, x => x.Value));
    }

    /// <summary>
    /// Maps each cardholder on this device to a DeviceUser with its name, sorted access group IDs,
    /// PIN and cards.
    /// </summary>
    private IEnumerable<DeviceUser> GetCardholdersToSync()
    {
        const int batchSize  = 1000;
        var       cardholders = _repository.GetCardholdersByDevice(_syncDevice.DeviceID);
        var       users       = new List<DeviceUser>();
        // When the device has no cardholders, an empty sequence is returned and no batching runs.
        if (cardholders.Count == 0)
        {
            _logger.TraceDebug("No Cardholders found for the device");

            return Enumerable.Empty<DeviceUser>();
        }

        // Batches of 1,000 only change how the dictionary is walked; every mapped user still ends
        // up in the single returned list.
        foreach (var batch in GetCardholdersInBatches(cardholders, batchSize))
        {
            foreach (var kvpCardholder in batch)
            {
                // Any exception for one cardholder is logged and that cardholder is left out,
                // while the rest continue. This includes an unsupported Wiegand format thrown from
                // ProcessWieGandFormat.
                try
                {
                    var id               = _repository.GetTorvinixUserId(kvpCardholder.Key);
                    var credentials  = _repository.GetGenetecCredentials(kvpCardholder.Key);
                    var userCardList = new List<UserCard>();
                    _logger.TraceDebug($"cardHolder {kvpCardholder.Value.Guid} - {kvpCardholder.Value.Name} - {kvpCardholder.Value.AccessRules.Select(x => x).ToArray()}");
                    var deviceUser = new DeviceUser(id)
                                     {
                                         Name = kvpCardholder.Value.Name
                                     };

                    // Access rules with no device-side group ID (0) are skipped. The rest are
                    // sorted ascending, so rules mapping to 9, 2 and 5 give [2, 5, 9]. With none
                    // left, AccessGroupId is not set.
                    var deviceAccessGroupIdList = new List<uint>();
                    foreach (var accessRuleGuid in kvpCardholder.Value.AccessRules)
                    {
                        _logger.TraceDebug($"Access Rule: {accessRuleGuid.ToString()}");
                        var accessGroupId = _repository.GetTorvinixAccessGroupId(accessRuleGuid);

                        if (accessGroupId != 0)
                        {
                            deviceAccessGroupIdList.Add(accessGroupId);
                        }
                    }

                    if (deviceAccessGroupIdList.Count > 0)
                    {
                        deviceAccessGroupIdList.Sort();
                        deviceUser.AccessGroupId = deviceAccessGroupIdList.ToArray();
                        _logger.TraceDebug($"Access Group: {deviceAccessGroupIdList.Count} Setted for {deviceUser.Name}");
                    }

                    _logger.TraceDebug($"Credentail Count: {credentials.Count}");

                    // With no credentials, Cards is an empty array. When credentials exist but
                    // none become cards, Cards is not assigned here.
                    if (credentials.Count > 0)
                    {
                        foreach (var genetecCredential in credentials)
                        {
                            // A PIN needs both the Pin type and a keypad format; its code is
                            // stored as UTF-8 bytes. A later PIN overwrites an earlier one.
                            if (genetecCredential.Type == CredentialType.Pin && genetecCredential.Format is KeypadCredentialFormat keypadCredentialFormat)
                            {
                                deviceUser.Pin = Encoding.UTF8.GetBytes(keypadCredentialFormat.Code);
                                _logger.TraceDebug("Pin: set");
                            }
                            else if (genetecCredential.Format is WiegandCredentialFormat wiegandCredentialFormat)
                            {
                                // Any Wiegand format goes through ProcessWieGandFormat, which
                                // picks the card type and field layout from the concrete format
                                // class.
                                var userCard = ProcessWieGandFormat(genetecCredential);
                                _logger.TraceDebug("Card: " + userCard.CardData);
                                userCardList.Add(userCard);
                            }
                            else if (genetecCredential.Format is RawCardCredentialFormat rawCardCredentialFormat)
                            {
                                // Raw cards use the "01:" path: RawData is read as hexadecimal and
                                // the bit length becomes the only field width. For example, a bit
                                // length of 32 gives "01:32". The cast to byte keeps only the low
                                // 8 bits of the length.
                                var cardData = CreateCardDataFromGenetecData([rawCardCredentialFormat.RawData],
                                                                             $"01:{(byte)rawCardCredentialFormat.BitLength}");
                                var endUserCard = new UserCard
                                                  {
                                                      CardType = 1,
                                                      CardData = cardData
                                                  };
                                _logger.TraceDebug("Card: " + endUserCard.CardData);
                                userCardList.Add(endUserCard);
                            }
                        }

                        if (userCardList.Count > 0)
                        {
                            // NumCards is the card count cast to byte, so it wraps above 255 (256
                            // cards give 0).
                            deviceUser.NumCards = (byte)userCardList.Count;
                            _logger.TraceDebug($"Card: {userCardList.Count}");
                            deviceUser.Cards = userCardList.ToArray();
                        }
                    }
                    else
                    {
                        deviceUser.Cards = Array.Empty<UserCard>();
                    }

                    users.Add(deviceUser);
                }
                catch (Exception e)
                {
                    // Names the cardholder and device in the log so the skipped user can be found.
                    _logger.TraceError(e, $"Error while synchronizing cardholder {kvpCardholder.Value.Guid} for Device {_syncDevice.DeviceID}");
                }
            }
        }

        return users;
    }

    /// <summary>
    /// Packs one or more decimal card fields into a single number and returns it as uppercase hex,
    /// left-padded with zeros to 64 characters. Field widths come from the "01:&lt;bits&gt;" prefix
    /// or from the named wiegandFormats entry. Errors are logged and rethrown to the caller.
    /// </summary>
    private string CreateCardDataFromGenetecData(string[] cardDetails, string credFormat)
    {
        try
        {
            var idCounts = new List<uint>();
            // On the "01:" path there is one field whose width is the number after the colon, and
            // cardDetails[0] is rewritten in place from hex to decimal.
            if (credFormat.StartsWith("01:"))
            {
                idCounts.Add(Convert.ToUInt32(credFormat.Split(':')[1]));
                // The leading "0" keeps BigInteger's hex parser from reading a high first digit as
                // negative. "1A" becomes "01A", which is 26, and is stored back as "26".
                cardDetails[0] = BigInteger.Parse("0" + cardDetails[0], System.Globalization.NumberStyles.HexNumber).ToString();
            }
            else
            {
                // The named format's base64 value decodes to 128 bytes, taken as four 32-byte
                // blocks. Each block's set-bit count is one field width. An unknown format name
                // throws KeyNotFoundException.
                var idFieldsArr = Convert.FromBase64String(wiegandFormats[credFormat]);
                for (var i = 0; i < 4; i++)
                {
                    var idFieldBytes = new byte[32];
                    Array.Copy(idFieldsArr, i * 32, idFieldBytes, 0, 32);
                    var idCountBits = CardIdToBitCount(idFieldBytes);
                    idCounts.Add(idCountBits);
                }
            }

            var cardId = BigInteger.Zero;
            for (var i = 0; i < cardDetails.Length; i++)
            {
                // Multi-digit values may not start with 0, so "012" is rejected while "0" alone is
                // accepted.
                if (cardDetails[i].Length > 1 && cardDetails[i][0] == '0')
                {
                    throw new Exception("card input length is 2 or more, cannot start with 0.");
                }

                var detail    = BigInteger.Parse(cardDetails[i]);
                var inputCard = BigInteger.Parse(cardDetails[i]);
                var bitMask   = BigInteger.Zero;
                // Builds a mask of idCounts[i] one-bits. A width of 4 gives 15, so a value of 16
                // fails the range check below.
                for (var j = 0; j < (int)idCounts[i]; j++)
                {
                    bitMask = (bitMask << 1) | 1;
                }

                if (bitMask < detail)
                {
                    throw new Exception("card id is out of range.");
                }

                if (inputCard != BigInteger.Parse(cardDetails[i]) || cardDetails[i].Length > 78)
                {
                    throw new Exception(
                        "card size overflow (256bit), case1: 256bit !== 512bit, case2: card Input length > 78");
                }

                // Each field is ORed in and then shifted left by the width of the next entry in
                // idCounts. With widths 8 then 16, facility 5 and card 300 give (5 << 16) | 300 =
                // 327,980. That value is then shifted by the third width, because named formats
                // always have four widths.
                if (i != idCounts.Count - 1)
                {
                    cardId |= detail;
                    var bitL = (int)idCounts[i + 1];
                    cardId <<= bitL;
                }
                else
                {
                    cardId |= detail;
                }
            }


            byte[] idArr = null;
            // ToByteArray is little-endian and reversing gives most-significant-byte-first order.
            // A value whose top bit is set gains a 0x00 sign byte, so 200 becomes 00 C8.
            idArr = cardId.ToByteArray();
            Array.Reverse(idArr);
            var bigendianIdArr = new byte[32];
            Array.Clear(bigendianIdArr, 0, bigendianIdArr.Length);
            Array.Copy(idArr, 0, bigendianIdArr, 32 - idArr.Length, idArr.Length);

            // The hex is padded to 64 characters. Raw value 26 gives "1A" and then 62 zeros
            // followed by "1A"; a sign byte only adds leading zeros.
            return BitConverter.ToString(idArr)
                               .Replace("-", "")
                               .ToUpper()
                               .PadLeft(64, '0');
        }
        catch (Exception e)
        {
            _logger.TraceError(e);
            throw;
        }
    }

    /// <summary>
    /// Returns the field widths in the same way as the start of CreateCardDataFromGenetecData. On
    /// the "01:" path it also rewrites argCardDetails[0] from hex to decimal, so callers see the
    /// changed array.
    /// </summary>
    private List<uint> GetIdCounts(string argCredFormat, string[] argCardDetails)
    {
        if (argCredFormat.StartsWith("01:"))
        {
            argCardDetails[0] =
                BigInteger.Parse("0" + argCardDetails[0], System.Globalization.NumberStyles.HexNumber).ToString();
            return new List<uint>
                   {
                       Convert.ToUInt32(argCredFormat.Split(':')[1])
                   };
        }


        // Each of the four 32-byte slices of the decoded format value becomes one width through
        // CardIdToBitCount.
        var idFieldsArr = Convert.FromBase64String(wiegandFormats[argCredFormat]);
        return Enumerable.Range(0, 4)
                         .Select(i => CardIdToBitCount(idFieldsArr.Skip(i * 32).Take(32).ToArray()))
                         .ToList();
    }

    /// <summary>
    /// Combines the decimal fields into one number after validating each against its width. Each
    /// field is shifted left by the next field's width before that field is ORed in.
    /// </summary>
    private BigInteger CalculateCardId(string[] argCardDetails, List<uint> idCounts)
    {
        var cardId = BigInteger.Zero;
        var shift  = 0;
        for (var i = 0; i < argCardDetails.Length; i++)
        {
            ValidateCardDetail(argCardDetails[i], idCounts[i]);
            var detail = BigInteger.Parse(argCardDetails[i]);
            // With widths 8 and 16, the details 5 and 300 give 5, then (5 << 16) | 300 = 327,980.
            // No shift follows the last field supplied.
            cardId = (cardId << shift) | detail;
            shift = i == idCounts.Count - 1 ? 0 : (int)idCounts[i + 1];
        }

        return cardId;
    }

    /// <summary>
    /// Throws for a multi-digit value with a leading zero, for a value above its width's mask, or
    /// for more than 78 digits, which is about the decimal length of a 256-bit value.
    /// </summary>
    private void ValidateCardDetail(string cardDetail, uint idCount)
    {
        if (cardDetail.Length > 1 && cardDetail[0] == '0')
        {
            throw new Exception("card input length is 2 or more, cannot start with 0.");
        }

        var detail  = BigInteger.Parse(cardDetail);
        // (1 << idCount) − 1 sets the low idCount bits, so a width of 4 gives 15.
        var bitMask = (BigInteger.One << (int)idCount) - 1;
        if (bitMask < detail)
        {
            throw new Exception("card id is out of range.");
        }

        if (cardDetail.Length > 78)
        {
            throw new Exception("card size overflow (256bit), case1: 256bit !== 512bit, case2: card Input length > 78");
        }
    }

    /// <summary>
    /// Counts the set bits in the first 32 bytes of data. A byte 0xFE adds 7 and 0xFF adds 8, and
    /// fewer than 32 bytes throws IndexOutOfRangeException.
    /// </summary>
    private static uint CardIdToBitCount(byte[] data)
    {
        uint bitCount = 0;
        for (var i = 0; i < 32; i++)
        {
            // BitArray over one byte yields its eight bits; counting the true values gives that
            // byte's popcount.
            var bits = new BitArray(new[]
                                 {
                                     data[i]
                                 });
            bitCount += (uint)bits.Cast<bool>()
                               .Count(bit => bit);
        }

        return bitCount;
    }

    /// <summary>
    /// Returns the characters in reverse order, so "abc" becomes "cba".
    /// </summary>
    private string reverseString(string argString)
    {
        var strArray = argString.ToCharArray();
        Array.Reverse(strArray);
        return new string(strArray);
    }

    /// <summary>
    /// Turns hexadecimal RawData into a binary string of exactly BitLength bits. It then reorders
    /// five bit ranges and packs the result as a single "37 BIT REMAC" field.
    /// </summary>
    private string processCustomCredential(WiegandStandardCredentialFormat credentialFormat)
    {
        var bitStr = BigIntegerExtensions.ToBinaryString(
                                                         BigInteger.Parse(credentialFormat.RawData,
                                                                          System.Globalization.NumberStyles.HexNumber));

        // Short strings are padded with leading zeros. Long ones keep their last BitLength bits,
        // so 40 bits with a BitLength of 37 keep bits 3 to 39.
        if (bitStr.Length < credentialFormat.BitLength)
        {
            bitStr = new string('0', credentialFormat.BitLength - bitStr.Length) + bitStr;
        }
        else if (bitStr.Length > credentialFormat.BitLength)
        {
            bitStr = bitStr.Substring(bitStr.Length - credentialFormat.BitLength, credentialFormat.BitLength);
        }

        // The slices cover bits 0 to 36, so any BitLength below 37 makes Substring throw
        // ArgumentOutOfRangeException. The ranges are 12 bits, 1 bit, 20 bits, 1 bit and 3 bits;
        // all except the single bit at 33 are reversed.
        var piii  = reverseString(bitStr.Substring(0, 12));
        var par   = reverseString(bitStr.Substring(12, 1));
        var facil = reverseString(bitStr.Substring(13, 20));
        var even  = bitStr.Substring(33, 1);
        var odd   = reverseString(bitStr.Substring(34, 3));

        // Concatenating the five pieces keeps 37 bits in a new order, which are read back as one
        // unsigned number.
        var rawData = piii + par + facil + even + odd;
        var data    = BigIntegerExtensions.FromBinaryStringToBigInteger(rawData);
        return CreateCardDataFromGenetecData(new[]
                                             {
                                                 data.ToString()
                                             }, "37 BIT REMAC");
    }

    /// <summary>
    /// Maps each supported format name to a base64 block whose decoded bytes give four field
    /// widths, through CardIdToBitCount. The keys must match the names passed to
    /// CreateCardDataFromGenetecData exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> wiegandFormats = new Dictionary<string, string>
                                                                                {
                                                                                    {
                                                                                        "26 bit SIA Standard-H10301",
                                                                                        "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH+AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH//gAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="
                                                                                    },
                                                                                    {
                                                                                        "HID 37 bit-H10302",
                                                                                        "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD/////4AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="
                                                                                    },
                                                                                    {
                                                                                        "HID 37 bit-H10304",
                                                                                        "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD//wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA///gAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="
                                                                                    },
                                                                                    {
                                                                                        "HID Corporate 1000",
                                                                                        "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAf/gAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB///gAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="
                                                                                    },
                                                                                    {
                                                                                        "HID Corporate 1000 48bit",
                                                                                        "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA///8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAP///gAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="
                                                                                    },
                                                                                    {
                                                                                        "32 BIT CSN",
                                                                                        "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAP////8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="
                                                                                    },
                                                                                    {
                                                                                        "37 BIT REMAC",
                                                                                        "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH/////8AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="
                                                                                    },
                                                                                    {
                                                                                        "HID 34 bit-H10306",
                                                                                        "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAf/+AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAH//gAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="
                                                                                    }
                                                                                };


    /// <summary>
    /// Carries one rule's device-side group ID, name and access levels from GetAccessRulesToSync to
    /// the group and level commits.
    /// </summary>
    private class DeviceAccessRule
    {
        public uint                 AccessRuleId { get; set; }
        public string               Name         { get; set; }
        public DeviceAccessLevel[] AccessLevels { get; set; }
    }

    /// <summary>
    /// Chooses the device card type and the fields to pack from the concrete Wiegand format class.
    /// The CSN and H10302 formats pack only the card ID, while the other formats pack facility then
    /// card ID.
    /// </summary>
    private TorvinixDeviceSyncer.Models.UserCard ProcessWieGandFormat(Credential credential)
    {
        _logger.TraceWarning($"Credentail Format: {credential.Format.Name} {credential.Format.FormatId} {credential.Type.ToString()} - {credential.Format}");

        // Cases are tested top to bottom, and the first type pattern that matches decides the card
        // type and the format table entry.
        switch (credential.Format)
        {
            case WiegandCsn32CredentialFormat csn32CredentialFormat:
                _logger.TraceWarning("Credentail Formnat is : WiegandCsn32CredentialFormat");
                return new UserCard
                       {
                           CardType = 122,
                           CardData = CreateCardDataFromGenetecData([csn32CredentialFormat.CardId.ToString()],
                                                                    "32 BIT CSN")
                       };

            case WiegandH10302CredentialFormat h10302CredentialFormat:
                _logger.TraceWarning("Credentail Formnat is : WiegandH10302CredentialFormat");
                return new UserCard
                       {
                           CardType = 58,
                           CardData = CreateCardDataFromGenetecData([h10302CredentialFormat.CardId.ToString()],
                                                                    "HID 37 bit-H10302")
                       };

            // Facility comes first, so it ends up in the higher bits of the packed number, above
            // the card ID.
            case WiegandH10304CredentialFormat h10304CredentialFormat:
                _logger.TraceWarning("Credentail Formnat is : WiegandH10304CredentialFormat");
                return new UserCard
                       {
                           CardType = 74,
                           CardData =
                               CreateCardDataFromGenetecData(new[]
                                                             {
                                                                 h10304CredentialFormat.Facility.ToString(),
                                                                 h10304CredentialFormat.CardId.ToString()
                                                             }, "HID 37 bit-H10304")
                       };
            case WiegandH10306CredentialFormat h10306CredentialFormat:
                _logger.TraceWarning("Credentail Formnat is : WiegandH10306CredentialFormat");
                return new UserCard
                       {
                           CardType = 42,
                           CardData =
                               CreateCardDataFromGenetecData(new[]
                                                             {
                                                                 h10306CredentialFormat.Facility.ToString(),
                                                                 h10306CredentialFormat.CardId.ToString()
                                                             }, "HID 34 bit-H10306")
                       };
            case Wiegand48BitCorporate1000CredentialFormat wiegand48BitCorporate1000CredentialFormat:
                _logger.TraceWarning("Credentail Formnat is : Wiegand48BitCorporate1000CredentialFormat");
                return new UserCard
                       {
                           CardType = 106,
                           CardData =
                               CreateCardDataFromGenetecData(new[]
                                                             {
                                                                 wiegand48BitCorporate1000CredentialFormat
                                                                     .Facility.ToString(),
                                                                 wiegand48BitCorporate1000CredentialFormat
                                                                     .CardId.ToString()
                                                             }, "HID Corporate 1000 48bit")
                       };
            case WiegandCorporate1000CredentialFormat wiegandCorporate1000CredentialFormat:
                _logger.TraceWarning("Credentail Formnat is : WiegandCorporate1000CredentialFormat");
                return new UserCard
                       {
                           CardType = 90,
                           CardData =
                               CreateCardDataFromGenetecData(new[]
                                                             {
                                                                 wiegandCorporate1000CredentialFormat.Facility
                                                                                                     .ToString(),
                                                                 wiegandCorporate1000CredentialFormat.CardId
                                                                                                     .ToString()
                                                             }, "HID Corporate 1000")
                       };

            case WiegandStandardCredentialFormat wiegandStandardCredentialFormat:
                _logger.TraceWarning("Credentail Formnat is : WiegandStandardCredentialFormat");
                return new UserCard
                       {
                           CardType = 26,
                           CardData =
                               CreateCardDataFromGenetecData(new[]
                                                             {
                                                                 wiegandStandardCredentialFormat.Facility.ToString(),
                                                                 wiegandStandardCredentialFormat.CardId.ToString()
                                                             }, "26 bit SIA Standard-H10301")
                       };

            // Any other Wiegand format throws; GetCardholdersToSync catches this and drops that
            // whole cardholder.
            default:
                throw new InvalidOperationException("Invalid credential format");
        }
    }
}
