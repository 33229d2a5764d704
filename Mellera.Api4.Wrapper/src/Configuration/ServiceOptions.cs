/*
 * Holds a base address, a user agent and an always-present, initially empty header dictionary.
 */
using System;
using System.Collections.Generic;

namespace Mellera.Api4.Wrapper.Configuration
{
    public class ServiceOptions
    {
		public Uri BaseUri { get; set; }
		public UserAgent UserAgent { get; set; }
		public IDictionary<string, string> AdditionalHeaders { get; private set; } = new Dictionary<string, string>();
	}
}
