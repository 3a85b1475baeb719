// Stand-in for the platform's component framework (BrariVan.Framework.Component): creation strategies,
// deployment settings and instance information of a component.
using System;
using System.Collections.Generic;

using BrariVan.Core.Configuration;

namespace BrariVan.Framework.Component
{
    /// <summary>
    /// Marks the implementation class of a component.
    /// </summary>
    public interface IComponentImpl
    {
    }

    /// <summary>
    /// Tells the framework what kind of action a component method is.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ComponentMethodTypeAttribute : Attribute
    {
        public enum ActionType
        {
            Visible
        }

        public ComponentMethodTypeAttribute(ActionType actionType)
        {
        }
    }

    public enum InstanceCreationStrategyType
    {
        Singleton,
        AlwaysCreateInstance,
        AccessorCreation
    }

    public enum ComponentInstanceType
    {
        Local
    }

    /// <summary>
    /// Gives the instance of a component's implementation class that a wrapper works with.
    /// </summary>
    public interface IInstanceCreationStrategy
    {
        object GetInstance(string className);
    }

    /// <summary>
    /// One shared instance per class name.
    /// </summary>
    public class SingletonInstanceCreationStrategy : IInstanceCreationStrategy
    {
        private readonly Dictionary<string, object> _instances = new Dictionary<string, object>();

        public object GetInstance(string className)
        {
            lock (_instances)
            {
                object instance;
                if (!_instances.TryGetValue(className, out instance))
                {
                    instance = Activator.CreateInstance(Type.GetType(className, true));
                    _instances[className] = instance;
                }
                return instance;
            }
        }
    }

    /// <summary>
    /// A new instance on every call.
    /// </summary>
    public class AlwaysCreateInstanceCreationStrategy : IInstanceCreationStrategy
    {
        public object GetInstance(string className)
        {
            return Activator.CreateInstance(Type.GetType(className, true));
        }
    }

    /// <summary>
    /// Where and how an instance of a component runs.
    /// </summary>
    public class InstanceInformation
    {
        public InstanceInformation(string id, string name, string kind, string address, string host, string port,
            string url, string implementationClass, string instanceType, string version)
        {
            Id = id;
            Name = name;
            Kind = kind;
            Address = address;
            Host = host;
            Port = port;
            Url = url;
            ImplementationClass = implementationClass;
            InstanceType = instanceType;
            Version = version;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Kind { get; private set; }
        public string Address { get; private set; }
        public string Host { get; private set; }
        public string Port { get; private set; }
        public string Url { get; private set; }
        public string ImplementationClass { get; private set; }
        public string InstanceType { get; private set; }
        public string Version { get; private set; }
    }

    /// <summary>
    /// The component framework's own settings.
    /// </summary>
    public static class RampComponentConfiguration
    {
        public static ConfigurationSection GetComponentFrameworkConfigurationSection()
        {
            return ConfigurationSection.GetSection("ComponentFramework");
        }
    }

    /// <summary>
    /// The deployment settings of one component, from its settings section.
    /// </summary>
    public class ComponentConfigurationManager
    {
        private readonly ConfigurationSection _section;

        public ComponentConfigurationManager(ConfigurationSection section)
        {
            _section = section;
        }

        /// <summary>
        /// Reads parameter "Deployment" of the component's section.
        /// </summary>
        public DeploymentSpec DeploymentSpec
        {
            get
            {
                return new DeploymentSpec
                {
                    ImplementationClass = _section.GetAttributeValue("Deployment", "ImplementationClass"),
                    InstanceCreationStrategy = (InstanceCreationStrategyType)Enum.Parse(typeof(InstanceCreationStrategyType),
                        _section.GetAttributeValue("Deployment", "InstanceCreationStrategy")),
                    InterceptorClass = _section.GetAttributeValue("Deployment", "InterceptorClass")
                };
            }
        }
    }

    /// <summary>
    /// Which class implements a component, how its instances are created and which interceptor wraps it.
    /// </summary>
    public class DeploymentSpec
    {
        public string ImplementationClass { get; set; }
        public InstanceCreationStrategyType InstanceCreationStrategy { get; set; }
        public string InterceptorClass { get; set; }
    }
}
