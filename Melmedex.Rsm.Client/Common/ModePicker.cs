/*
 * Chooses which of three caller-supplied factories (native, EKM or XML-RPC) builds a T, starting
 * from requirements, a persisted id, an id string or portal connection details. Three flags, read
 * from client settings unless passed in, change that choice: one sends plain portal requirements
 * to EKM, one replaces XML-RPC requirements with in-process ones, and one swaps the native path
 * for in-process XML-RPC. Every overload ends in CreatePortal(PortalClientRequirements),
 * CreateRsm() or the native factory, and those hold the routing rules.
 */
namespace Melmedex.Rsm.Client.Common
{
    using System;

    using Melmedex.Rsm.Client.Core;
    using Melmedex.Rsm.Client.Core.Advanced;
    using Melmedex.Rsm.Client.Core.Data.Runtime;
    using Melmedex.Rsm.Client.Portal.Data.Runtime;
    using static Melmedex.Rsm.Utilities.ApplicationConfiguration;

    internal class ModePicker<T>
    {
        internal ModePicker(Func<T> createNative, Func<PortalClientRequirements, T> createEkm, Func<PortalClientRequirements, T> createXmlRpc, bool portalUseEkmAsDefault, bool whenXmlRpcAlwaysUseInProc, bool whenNativeUseXmlRpcInProc)
        {
            _createNative = createNative;
            _createEkm = createEkm;
            _createXmlRpc = createXmlRpc;
            _portalUseEkmAsDefault = portalUseEkmAsDefault;
            _whenXmlRpcAlwaysUseInProc = whenXmlRpcAlwaysUseInProc;
            _whenNativeUseXmlRpcInProc = whenNativeUseXmlRpcInProc;
        }

        /// <summary>
        /// Reads the three flags from client settings each time a picker is built, in the order the
        /// main constructor expects: EKM default, XML-RPC in-process, native-to-XML-RPC.
        /// </summary>
        internal ModePicker(Func<T> createNative, Func<PortalClientRequirements, T> createEkm, Func<PortalClientRequirements, T> createXmlRpc)
            : this(createNative, createEkm, createXmlRpc, AppSettingsConfiguration.ClientSettings.Get<bool>("DefaultPortalModeUseEkm"), AppSettingsConfiguration.ClientSettings.Get<bool>("WhenXmlRpcAlwaysUseInProc"), AppSettingsConfiguration.ClientSettings.Get<bool>("WhenNativeUseXmlRpcInProc"))
        {
        }

        /// <summary>
        /// With no requirements this takes the RSM path, so it builds native unless
        /// _whenNativeUseXmlRpcInProc redirects it to in-process XML-RPC.
        /// </summary>
        internal T CreateAuto()
        {
            return CreateRsm();
        }

        internal T CreateAuto(IClientRequirements requirements)
        {
            // Null requirements are handled like the parameterless CreateAuto.
            if (requirements == null)
            {
                return CreateRsm();
            }

            // Portal requirements are tested before RSM requirements, and any other requirements
            // type throws.
            if (requirements is PortalClientRequirements)
            {
                return CreatePortal((PortalClientRequirements)requirements);
            }

            if (requirements is RsmClientRequirements)
            {
                return CreateRsm((RsmClientRequirements)requirements);
            }

            throw new InvalidOperationException("Unknown requirements type : " + requirements.GetType());
        }

        /// <summary>
        /// Routes a persisted id by its architecture, so the id must implement
        /// IPersistableIdInternal in addition to IPersistableId.
        /// </summary>
        internal T CreateAuto(IPersistableId id)
        {
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            var internalId = id as IPersistableIdInternal;
            if (internalId == null)
            {
                throw new ArgumentException("id is not a valid persistableId implementation.  It must implement IPersistableIdInternal.");
            }

            switch (internalId.Architecture)
            {
                case ClientArchitecture.Native:
                    // A native id calls the native factory directly, so _whenNativeUseXmlRpcInProc
                    // does not apply here, unlike CreateRsm().
                    return _createNative();
                case ClientArchitecture.Portal:
                    // A portal-architecture id is cast directly to PortalJobId, so any other
                    // implementation fails the cast. Only its connection name is carried forward.
                    var portalId = (PortalJobId)id;
                    return CreatePortal(portalId.ConnectionName);
                default:
                    throw new InvalidOperationException("Unknown arch : " + internalId.Architecture);
            }
        }

        internal T CreateAuto(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            // The string is first parsed into a persisted id by a freshly created interaction,
            // then routed by architecture as above.
            return CreateAuto(InteractionFactory.CreateAuto().ParseId(id));
        }

        internal T CreatePortal(string existingPortalConnectionName)
        {
            return CreatePortal(RequirementsAdvanced.CreatePortal(existingPortalConnectionName));
        }

        internal T CreatePortal(string url, string userName, string password, string workspace, string connectionName)
        {
            // The Uri constructor throws on a string it cannot parse before any requirements are
            // built.
            return CreatePortal(new Uri(url), userName, password, workspace, connectionName);
        }

        internal T CreatePortal(Uri uri, string userName, string password, string workspace, string connectionName)
        {
            return CreatePortal(RequirementsAdvanced.CreatePortal(uri, userName, password, workspace, connectionName));
        }

        /// <summary>
        /// Precedence runs top to bottom: explicit EKM requirements, explicit XML-RPC requirements,
        /// the in-process sentinel name, the EKM default flag, the in-process flag, and otherwise
        /// XML-RPC with the given requirements. For example, plain requirements named "A" with EKM
        /// default false and in-process true produce in-process XML-RPC, and "A" is dropped.
        /// </summary>
        internal T CreatePortal(PortalClientRequirements requirements)
        {
            if (requirements is EkmClientRequirements)
            {
                return _createEkm(requirements);
            }

            if (requirements is XmlRpcClientRequirements)
            {
                return _createXmlRpc(requirements);
            }

            // This connection name works as a sentinel for in-process XML-RPC and overrides both
            // flags. It is only checked for requirements that are neither EKM nor XML-RPC.
            if (requirements.ConnectionName == "XmlRpc_UseInProcessMode")
            {
                return _createXmlRpc(RequirementsAdvanced.CreateXmlRpcInProcess());
            }

            if (_portalUseEkmAsDefault)
            {
                return _createEkm(requirements);
            }

            if (_whenXmlRpcAlwaysUseInProc)
            {
                return _createXmlRpc(RequirementsAdvanced.CreateXmlRpcInProcess());
            }

            return _createXmlRpc(requirements);
        }

        internal T CreatePortalLimited()
        {
            return CreatePortal(RequirementsAdvanced.CreatePortalLimited());
        }

        /// <summary>
        /// Only NativeClientRequirements forces the native factory. Other RSM requirements go
        /// through CreateRsm(), where the flag can still switch to in-process XML-RPC.
        /// </summary>
        internal T CreateRsm(RsmClientRequirements requirements)
        {
            if (requirements is NativeClientRequirements)
            {
                return _createNative();
            }

            return CreateRsm();
        }

        internal T CreateRsm()
        {
            if (_whenNativeUseXmlRpcInProc)
            {
                return _createXmlRpc(RequirementsAdvanced.CreateXmlRpcInProcess());
            }

            return _createNative();
        }

        private readonly Func<T> _createNative;
        private readonly Func<PortalClientRequirements, T> _createEkm;
        private readonly Func<PortalClientRequirements, T> _createXmlRpc;
        private readonly bool _portalUseEkmAsDefault;
        private readonly bool _whenXmlRpcAlwaysUseInProc;
        private readonly bool _whenNativeUseXmlRpcInProc;
    }
}
