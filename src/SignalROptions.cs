/*
 * Immutable holder for a callback that adjusts the Newtonsoft payload serializer settings.
 * WithJsonSerializerOptions returns a new instance instead of changing this one, and Empty leaves
 * the settings as they are.
 */
using System;
using Newtonsoft.Json;

namespace Lantenix.Common.SignalR
{
    public class SignalROptions
    {
        public Action<JsonSerializerSettings> JsonSerializerOptions { get; }

        public SignalROptions(Action<JsonSerializerSettings> jsonSerializerOptions)
        {
            JsonSerializerOptions = jsonSerializerOptions;
        }

        public SignalROptions WithJsonSerializerOptions(Action<JsonSerializerSettings> jsonSerializerOptions)
        {
            return new SignalROptions(jsonSerializerOptions);
        }

        public static SignalROptions Empty = new SignalROptions(settings => { });
    }
}
