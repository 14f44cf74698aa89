// Stand-in for Ninject: unserved for net48 here.
using System;

namespace Ninject
{
    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }
}
