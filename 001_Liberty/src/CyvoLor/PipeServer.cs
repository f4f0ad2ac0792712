/*
 * Creates a PipeMessenger for the server side by passing the optional name to the base constructor
 * and setting isClient to false. ProcessMessage casts the shared listening pipe to this type.
 */
using System;
using System.Windows;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceModel;

namespace CyvoLor
{
    public class PipeServer : PipeMessenger
    {
        public PipeServer(String name = null) : base(name) { isClient = false; }
    }
}
