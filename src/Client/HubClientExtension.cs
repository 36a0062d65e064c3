/*
 * Gives hub clients a fluent entry point: For captures the client and a client method name, and
 * the returned PartialCallback then attaches the handler.
 */
#pragma warning disable 618


namespace Lantenix.Common.SignalR.Client
{
    public static class HubClientExtension
    {
        public static PartialCallback<T, TClientMethods, TServerMethods> For<T, TClientMethods, TServerMethods>(
            this T hubClient, 
            TClientMethods clientMethod) 
            where T : HubClient<TClientMethods, TServerMethods>
        {
            return new PartialCallback<T, TClientMethods, TServerMethods>(hubClient, clientMethod);
        }
    }
}

#pragma warning restore 618
