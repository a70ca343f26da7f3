/*
 * Holds the settings for launching one worker process: its executable path and command line, a
 * table of named parameters, flags for exclusive running and memory-mapped-file use, and a
 * callback that receives key/value pairs tagged with a channel id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Timers;
using PublicUtil;
using System.Xml.Serialization;

namespace ProcessUtil
{
    public class ChildChangedArgs : EventArgs
    {
        public ChildChangedArgs(object obj)
        {
        }
    }

    public class ProcessContext
    {
        public bool _UseMMF; //Memory Mapped File
        public System.IO.MemoryMappedFiles.MemoryMappedFile _mmf; //Memory Mapped File
        public delegate void DelegateOnKey(int channelId, string key, string value);
        public DelegateOnKey cbOnKeyValue;
        public bool _Exclusive;

        public string _WorkerType;
        public string _TaskIdentity;

        public string _ExePath;
        public string _CmdArguments;

        public Dictionary<string, object> _ProcessParamLines;

        /// <summary>
        /// Strings start empty and the parameter table starts empty rather than null, so readers
        /// can use them at once; the map and the callback stay null until assigned.
        /// </summary>
        public ProcessContext()
        {
            cbOnKeyValue = null;
            _UseMMF = false;
            _mmf = null;

            _WorkerType = "";
            _TaskIdentity = "";
            _Exclusive = false;

            _ExePath = "";
            _CmdArguments = "";

            _ProcessParamLines = new Dictionary<string, object>();
        }
    }
}
