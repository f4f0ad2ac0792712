/*
 * Creates a PipeMessenger for the client side by passing the optional name to the base constructor
 * and setting isClient to true.
 */
using System;
using System.Windows;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;

namespace CyvoLor
{
    public class PipeClient : PipeMessenger
    {
        public PipeClient(String name=null) : base(name) { isClient = true; }
    }
}
