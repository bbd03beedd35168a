/*
 * Tracks the download jobs in progress, keyed by a Guid derived from each job's linked PnpDevice,
 * and keeps a second map from the same Guid to the PnpDevice itself. Only the device map goes
 * through XML via IXmlSerializable. The job map starts empty and is filled by Add or by
 * AddRecoveredItems. On recovery, a job without a linked device is joined to the device stored
 * under its BigId. A job with no stored device is deleted instead of being added. A
 * ReaderWriterLockSlim guards the device map, while the job map is read and changed without it.
 */
namespace Torritix.Updater.WindowsService.DownloadManagerImpl
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Threading;

    using log4net;

    using Torritix.Updater.Core;
    using static Torritix.Updater.Core.Drivers.Models.DeviceDrivers;

    public class DownloadListWrapper : IXmlSerializable
    {
        /// <summary>
        /// Stays null until ReadXml deserializes one or Add creates it. While it is null, WriteXml
        /// writes nothing.
        /// </summary>
        private SerializableDictionary<Guid, PnpDevice> _pnpDeviceMap;
        /// <summary>
        /// Jobs keyed by BigId. This map is not part of the XML, so after deserialization it is
        /// empty until jobs are added or recovered.
        /// </summary>
        private readonly Dictionary<Guid, IDownloadObject> _map;

        private static readonly ILog Log = Logging.GetWinServiceLogger();
        /// <summary>
        /// SupportsRecursion lets a thread that already holds this lock enter it again without an
        /// exception.
        /// </summary>
        private readonly ReaderWriterLockSlim _pnpDeviceMapSync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public DownloadListWrapper()
        {
            _map = new Dictionary<Guid, IDownloadObject>();
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the layout WriteXml writes. After the first Read, it expects a _pnpDeviceMap
        /// element wrapping an XmlSerializer dictionary. The first ReadEndElement closes that
        /// wrapper and the second closes the element enclosing this object. Any exception while
        /// reading is caught and discarded.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            try
            {
                _pnpDeviceMapSync.EnterWriteLock();

                // When Read returns false because there is no more input, nothing is consumed and
                // _pnpDeviceMap keeps its current value.
                if (reader.Read())
                {
                    reader.ReadStartElement("_pnpDeviceMap");
                    XmlSerializer ds = new XmlSerializer(typeof(SerializableDictionary<Guid, PnpDevice>));
                    _pnpDeviceMap = (SerializableDictionary<Guid, PnpDevice>)ds.Deserialize(reader);
                    reader.ReadEndElement();
                    reader.ReadEndElement();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _pnpDeviceMapSync.ExitWriteLock();
            }
        }

        /// <summary>
        /// Writes a _pnpDeviceMap element holding the serialized dictionary. When the map is null,
        /// the element is left out entirely, which is why ReadXml must cope with its absence.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            try
            {
                _pnpDeviceMapSync.EnterReadLock();
                if (_pnpDeviceMap != null)
                {
                    writer.WriteStartElement("_pnpDeviceMap");

                    XmlSerializer ds = new XmlSerializer(_pnpDeviceMap.GetType());
                    ds.Serialize(writer, _pnpDeviceMap);
                    writer.WriteEndElement();
                }
            }
            finally
            {
                _pnpDeviceMapSync.ExitReadLock();
            }
        }
        #endregion

        /// <summary>
        /// Logs the incoming jobs and stored devices, then adds each job whose BigId is not yet in
        /// _map. Exceptions are caught, so jobs handled before a failure stay added.
        /// </summary>
        public void AddRecoveredItems(IList<IDownloadObject> list)
        {
            Log.InfoFormat("Adding {0} recovered items back to map.", list.Count);
            foreach (IDownloadObject idl in list)
            {
                Log.InfoFormat("\t{0} is in state {1}", idl.BigId, idl.State);
            }

            if (_pnpDeviceMap != null)
            {
                Log.InfoFormat("_pnpDeviceMap contains {0} object(s)", _pnpDeviceMap.Count);
                foreach (var kvp in _pnpDeviceMap)
                {
                    Log.InfoFormat("\tPID:{0} {1}", kvp.Value.packageID, kvp.Value.display);
                }
            }

            Log.DebugFormat("AddRecoveredItems({0} items)", list.Count);
            bool addItemToMap;
            try
            {
                _pnpDeviceMapSync.EnterReadLock();

                foreach (IDownloadObject dc in list)
                {
                    // A job whose BigId is already present is skipped. If the list holds two jobs
                    // with the same BigId, only the first is kept.
                    if (!_map.ContainsKey(dc.BigId))
                    {
                        addItemToMap = true;

                        // make sure every recovered job is connected to a pnpDevice
                        if (dc.LinkedPnpDevice == null)
                        {
                            // The job's own BigId is the key into the device map, the same key Add
                            // used when the device was stored.
                            if (_pnpDeviceMap != null && _pnpDeviceMap.ContainsKey(dc.BigId))
                            {
                                Log.InfoFormat("Linking recovered item {0} with pnpDevice {1}.", dc.BigId,
                                               _pnpDeviceMap[dc.BigId].packageID);
                                dc.SetLinkedPnpDevice(_pnpDeviceMap[dc.BigId]);
                            }
                            else
                            {
                                Log.WarnFormat("_pnpDeviceMap doesn't have object that matches recovered job DID:{0}-PID:{1}-GUID:{2}; Deleting it.",
                                               dc.DId, dc.PId, dc.BigId);
                                addItemToMap = false;
                                // The job is deleted and never enters _map, so it will not appear
                                // in WorkingList.
                                dc.Delete();
                            }
                        }

                        if (addItemToMap)
                            _map.Add(dc.BigId, dc);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _pnpDeviceMapSync.ExitReadLock();
            }
        }

        /// <summary>
        /// Checks only the job map, so a device that is still in _pnpDeviceMap after its job was
        /// removed can be added again.
        /// </summary>
        public bool CanAdd(PnpDevice pnpDevice)
        {
            return !_map.ContainsKey(PnpDevice.GetBigId(pnpDevice));
        }

        /// <summary>
        /// Rejects an item whose linked device is null or whose BigId is already in _map. Otherwise
        /// it records the device under the write lock and then adds the job to _map.
        /// </summary>
        public void Add(IDownloadObject item)
        {
            // map by pnpDevice
            PnpDevice pnpDevice = item.LinkedPnpDevice;
            Guid bigID = PnpDevice.GetBigId(pnpDevice);

            if (pnpDevice == null)
            {
                Log.ErrorFormat("item.linkedDD is null; Item not added to download list.");
                return;
            }

            if(_map.ContainsKey(bigID))
            {
                Log.ErrorFormat("_map.ContainsKey(bigID) is true; Item not added to download list.");
                return;
            }

            try
            {
                _pnpDeviceMapSync.EnterWriteLock();

                if (_pnpDeviceMap == null)
                {
                    Log.InfoFormat("Initializing _pnpDeviceMap object.");
                    _pnpDeviceMap = new SerializableDictionary<Guid, PnpDevice>();
                }

                // An existing entry keeps its stored PnpDevice instance, and only that instance's
                // DownloadUrl is overwritten with the new device's value.
                if (_pnpDeviceMap.ContainsKey(bigID))
                {
                    _pnpDeviceMap[bigID].DownloadUrl = pnpDevice.DownloadUrl;
                    Log.InfoFormat("Inserted job DID:{0}-PID:{1} already exists in _pnpDeviceMap. Locations will be updated.", item.DId, item.PId);
                }
                else
                    _pnpDeviceMap.Add(bigID, pnpDevice);
            }
            finally
            {
                _pnpDeviceMapSync.ExitWriteLock();
            }
            // This runs after the write lock is released, so the device map already holds the
            // entry when the job becomes visible.
            _map.Add(bigID, item);
        }

        /// <summary>
        /// Returns a new list copied from the map's values, so changing the returned list does not
        /// change _map.
        /// </summary>
        public IList<IDownloadObject> WorkingList 
        { 
            get 
            {
                return _map.Values.ToList(); 
            } 
        }

        /// <summary>
        /// Removes the job only from _map. Its device entry stays in _pnpDeviceMap, so WriteXml
        /// still writes it and AddRecoveredItems can link a recovered job to it later.
        /// </summary>
        public void Remove(IDownloadObject item)
        {
            if(_map.ContainsKey(item.BigId))
                _map.Remove(item.BigId);
        }

        
    }

}
