/*
 * Describes a client as user-agent text built from its product, version, system, architecture and
 * branding.
 */
using System;

namespace Mellera.Api4.Wrapper.Configuration
{
    public class UserAgent
    {
		public string ProductName { get; set; }
		public Version Version { get; set; }
		public string OperatingSystem { get; set; }
		public bool IsArchitectureX64 { get; set; }
		public string Branding { get; set; }
		public override string ToString()
		{
			// Version must be set, because it is dereferenced directly; for example, version 1.2
			// on x64 gives "App/1.2 (Win10; x64) Acme".
			return $"{ProductName}/{Version.ToString()} ({OperatingSystem}; {(IsArchitectureX64 ? "x64" : "x86")}) {Branding}";
		}
	}
}
