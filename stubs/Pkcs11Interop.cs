// Stand-in for the Pkcs11Interop 4.x high-level API (Net.Pkcs11Interop.HighLevelAPI: Pkcs11, Slot, Session, ...)
// that the program was written against. Only the members the program calls are here; every call is
// handed on to the served Pkcs11Interop 5.3.0, whose Common types (CKA, CKO, CKM, ...) are used as they are.
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;

namespace Net.Pkcs11Interop.HighLevelAPI
{
    public class Pkcs11 : IDisposable
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private readonly IPkcs11Library _library;

        public Pkcs11(string libraryPath, AppType appType)
        {
            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, libraryPath, appType);
        }

        public LibraryInfo GetInfo()
        {
            return new LibraryInfo(_library.GetInfo());
        }

        public List<Slot> GetSlotList(SlotsType slotsType)
        {
            return _library.GetSlotList(slotsType).Select(slot => new Slot(slot)).ToList();
        }

        public void Dispose()
        {
            _library.Dispose();
        }
    }

    public class LibraryInfo
    {
        internal LibraryInfo(ILibraryInfo info)
        {
            ManufacturerId = info.ManufacturerId;
            LibraryDescription = info.LibraryDescription;
            LibraryVersion = info.LibraryVersion;
        }

        public string ManufacturerId { get; }
        public string LibraryDescription { get; }
        public string LibraryVersion { get; }
    }

    public class SlotInfo
    {
        internal SlotInfo(ISlotInfo info)
        {
            ManufacturerId = info.ManufacturerId;
            SlotDescription = info.SlotDescription;
            SlotFlags = info.SlotFlags;
        }

        public string ManufacturerId { get; }
        public string SlotDescription { get; }
        public ISlotFlags SlotFlags { get; }
    }

    public class TokenInfo
    {
        internal TokenInfo(ITokenInfo info)
        {
            ManufacturerId = info.ManufacturerId;
            Model = info.Model;
            SerialNumber = info.SerialNumber;
            Label = info.Label;
            HardwareVersion = info.HardwareVersion;
        }

        public string ManufacturerId { get; }
        public string Model { get; }
        public string SerialNumber { get; }
        public string Label { get; }
        public string HardwareVersion { get; }
    }

    public class Slot
    {
        private readonly ISlot _slot;

        internal Slot(ISlot slot)
        {
            _slot = slot;
        }

        public SlotInfo GetSlotInfo()
        {
            return new SlotInfo(_slot.GetSlotInfo());
        }

        public TokenInfo GetTokenInfo()
        {
            return new TokenInfo(_slot.GetTokenInfo());
        }

        public List<CKM> GetMechanismList()
        {
            return _slot.GetMechanismList();
        }

        public Session OpenSession(SessionType sessionType)
        {
            return new Session(_slot.OpenSession(sessionType));
        }
    }

    public class Session : IDisposable
    {
        private readonly ISession _session;
        private bool _closed;

        internal Session(ISession session)
        {
            _session = session;
        }

        public void Login(CKU userType, string pin)
        {
            _session.Login(userType, pin);
        }

        public void Logout()
        {
            _session.Logout();
        }

        public ISessionInfo GetSessionInfo()
        {
            return _session.GetSessionInfo();
        }

        public List<ObjectHandle> FindAllObjects(List<ObjectAttribute> attributes)
        {
            return _session.FindAllObjects(attributes.Select(a => a.Inner).ToList()).Select(h => new ObjectHandle(h)).ToList();
        }

        public List<ObjectAttribute> GetAttributeValue(ObjectHandle objectHandle, List<CKA> attributes)
        {
            return _session.GetAttributeValue(objectHandle.Inner, attributes).Select(a => new ObjectAttribute(a)).ToList();
        }

        public byte[] Sign(Mechanism mechanism, ObjectHandle keyHandle, byte[] data)
        {
            return _session.Sign(mechanism.Inner, keyHandle.Inner, data);
        }

        public void CloseSession()
        {
            if (!_closed)
            {
                _closed = true;
                _session.CloseSession();
            }
        }

        public void Dispose()
        {
            CloseSession();
        }
    }

    public class ObjectHandle
    {
        internal ObjectHandle(IObjectHandle handle)
        {
            Inner = handle;
        }

        internal IObjectHandle Inner { get; }
    }

    public class ObjectAttribute
    {
        internal ObjectAttribute(IObjectAttribute attribute)
        {
            Inner = attribute;
        }

        public ObjectAttribute(CKA type, CKO value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, CKK value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, byte[] value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        public ObjectAttribute(CKA type, string value) : this(Pkcs11.Factories.ObjectAttributeFactory.Create(type, value)) { }

        internal IObjectAttribute Inner { get; }

        public byte[] GetValueAsByteArray()
        {
            return Inner.GetValueAsByteArray();
        }

        public string GetValueAsString()
        {
            return Inner.GetValueAsString();
        }
    }

    public class Mechanism
    {
        public Mechanism(CKM type)
        {
            Inner = Pkcs11.Factories.MechanismFactory.Create(type);
        }

        internal IMechanism Inner { get; }
    }
}
