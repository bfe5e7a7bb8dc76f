/*
 * Names the property keys that SystemStorageCompiler reads and writes on System Definition nodes
 * through their Get/Set property calls; the trailing comment on each says which kind of node
 * carries it.
 */
using System;

namespace NationalInstruments.VeriStand.Compiler
{
    class SystemStorageProperties
    {
        /// <summary>
        /// Set by the SystemStorageCompiler constructor: disabled targets get -1 and enabled ones
        /// count up from 0 in child order, so targets A, B (disabled) and C get 0, -1 and 1.
        /// </summary>
        internal static string K_TARGET_IDX                   = "_rt.Target.Index";          // target node
        internal static string K_TARGET_FAULTSIZE             = "_rt.Target.Fault.Size";     // target node
        internal static string K_TARGET_VOLTSIZE              = "_rt.Target.Volt.Size";      // target node
        internal static string K_TARGET_DATASIZE              = "_rt.Target.Data.Size";      // target node
        internal static string K_TARGET_WFM_DBL_SIZE          = "_rt.Target.WFM.DBL.Size";   // target node
        internal static string K_TARGET_WFM_CDB_SIZE          = "_rt.Target.WFM.CDB.Size";   // target node
        internal static string K_TARGET_DATAEXPORTSIZE        = "_rt.Target.DataExport.Size";// target node
        internal static string K_TARGET_DATAIMPORTSIZE        = "_rt.Target.DataImport.Size";// target node
        internal static string K_TARGET_DISABLED              = "Disable Target";            // target node

        internal static string K_CHAN_DATAOFFSET              = "_rt.Data.Offset";           // channel
        internal static string K_CHAN_VOLTOFFSET              = "_rt.Volt.Offset";           // channel
        internal static string K_CHAN_FAULTOFFSET             = "_rt.Fault.Offset";          // channel
        internal static string K_CHAN_VOLTSCALEOFFSET         = "_rt.Volt.Scale.Idx";        // channel
        internal static string K_CHAN_DATAIMPORTOFFSET        = "_rt.DataImport.Offset";     // channel
        internal static string K_CHAN_IS_EXPORTED             = "_rt.IsExported";            // channel
        /// <summary>
        /// ApplyAliasMappings moves this property from an alias onto its resolved channel, and
        /// throws if that channel already has one.
        /// </summary>
        internal static string K_CHAN_DATASOURCE_PROP         = "DataSource";                // channel
        
        /// <summary>
        /// Read during CompileStorage; when unmapped aliases are disallowed, a null reference here
        /// fails compilation.
        /// </summary>
        internal static string K_ALIAS_REFERENCENODE_PROP     = "Referenced Channel";        // alias

        internal static string K_WAVE_OFFSET = "_rt.Wave.Offset";							// waveform live buffer
    }
}
