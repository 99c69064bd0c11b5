// Stand-in for ManagedUPnP (a wrapper over the Windows UPnP COM API, not served as a package).
// This machine has no UPnP control point: discovery finds no device, so no Service ever exists
// and the typed service wrappers (TalneNia.Net.CAS1) have nothing to call. Only the members
// CAS1 uses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ManagedUPnP
{
    /// <summary>
    /// Only discovery makes devices, so none exists here.
    /// </summary>
    public class Device
    {
        private Device()
        {
        }
    }

    public class Service
    {
        private string serviceTypeIdentifier;

        public Service(Service service)
        {
            serviceTypeIdentifier = service.serviceTypeIdentifier;
        }

        public string ServiceTypeIdentifier
        {
            get { return serviceTypeIdentifier; }
        }

        public override string ToString()
        {
            return serviceTypeIdentifier;
        }

        public virtual bool CanAccess(Service service)
        {
            return service != null;
        }

        protected virtual void OnStateVariableChanged(StateVariableChangedEventArgs e)
        {
        }

        public object[] InvokeAction(string actionName, params object[] inValues)
        {
            throw new NotSupportedException("No UPnP device: cannot invoke " + actionName);
        }

        public T QueryStateVariable<T>(string stateVarName)
        {
            throw new NotSupportedException("No UPnP device: cannot query " + stateVarName);
        }
    }

    /// <summary>
    /// The services of one type on a device (and its children).
    /// </summary>
    public class Services : IEnumerable
    {
        private List<Service> services = new List<Service>();

        internal Services()
        {
        }

        public Services(Device device, string serviceType, bool includingChildDevices)
        {
        }

        public IEnumerator GetEnumerator()
        {
            return services.GetEnumerator();
        }
    }

    public static class Discovery
    {
        public static Services FindServices(string serviceType)
        {
            return new Services();
        }
    }

    public class StateVariableChangedEventArgs : EventArgs
    {
        public StateVariableChangedEventArgs(string stateVarName, object stateVarValue)
        {
            StateVarName = stateVarName;
            StateVarValue = stateVarValue;
        }

        public string StateVarName { get; private set; }

        public object StateVarValue { get; private set; }
    }

    public class StateVariableChangedEventArgs<T> : EventArgs
    {
        public StateVariableChangedEventArgs(string stateVarName, T stateVarValue)
        {
            StateVarName = stateVarName;
            StateVarValue = stateVarValue;
        }

        public string StateVarName { get; private set; }

        public T StateVarValue { get; private set; }
    }

    public delegate void StateVariableChangedEventHandler<T>(object sender, StateVariableChangedEventArgs<T> e);
}
