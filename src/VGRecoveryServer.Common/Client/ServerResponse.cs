/*
 * Wraps a JSON server reply and derives its ResponseState from the "st" property. A missing, blank
 * or unparsable "st" becomes ERROR, so Success is true only when "st" parses to OK.
 */
using System;
using Newtonsoft.Json.Linq;
using VGRecoveryServer.Common.Server;

namespace VGRecoveryServer.Common.Client
{
	public class ServerResponse
	{
		private ResponseState state;
		public JObject Response;
		
		public ServerResponse(JObject response)
		{
			Response = response;
			if(PropertyExists("st"))
			{
				// The parse matches member names case-sensitively, so "OK" gives OK but "ok" fails
				// and falls to ERROR; a numeric string parses by value.
				if(!Enum.TryParse(Property("st"), out state))
				{
					state = ResponseState.ERROR;
				}
			} else {
				state = ResponseState.ERROR;
			}
		}

		public bool Success
		{
			get { return state == ResponseState.OK; }
		}

		public ResponseState State
		{
			get { return state; }
		}

		public string Property(string name)
		{
			return ((string)Response[name]);
		}

		public int PropertyInt(string name)
		{
			// A direct cast, so the property must exist and hold a number.
			return ((int)Response[name]);
		}

		public bool PropertyExists(string name)
		{
			JToken token;
			// A property holding only whitespace counts as absent.
			return Response.TryGetValue(name, out token) && !String.IsNullOrWhiteSpace((string)token);
		}
	}
}
