/*
 * A REST request: its method, its resource path and a body that is serialised to JSON.
 */
namespace Renmelor.Agent.Lambda.Rest
{
    enum RenmelorRestMethod
    {
        GET,POST
    }

    interface IRenmelorRestRequest
    {
        RenmelorRestMethod Method { get; set; }

        string ResourceUri { get; }

        object Body { get; set; }

        string GetContentAsJsonString();
    }
}
