// Stand-in for the Google.Apis.Gmail.v1 package, which NuGet does not serve here: only what
// src/Gmail.cs calls. It is built on the real Google.Apis client, so each call goes out as the
// Gmail REST request and its JSON answer is read into the data types below.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1
{
    public class GmailService : BaseClientService
    {
        public GmailService(Initializer initializer) : base(initializer)
        {
            Users = new UsersResource(this);
        }

        public class Scope
        {
            public const string GmailReadonly = "https://www.googleapis.com/auth/gmail.readonly";
        }

        public UsersResource Users { get; }

        public override string Name => "gmail";
        public override string BaseUri => BaseUriOverride ?? "https://gmail.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => new string[0];
    }

    public class UsersResource
    {
        public UsersResource(IClientService service)
        {
            Messages = new MessagesResource(service);
        }

        public MessagesResource Messages { get; }
    }

    public class MessagesResource
    {
        private readonly IClientService service;

        public MessagesResource(IClientService service)
        {
            this.service = service;
        }

        public ListRequest List(string userId) => new ListRequest(service, userId);

        public GetRequest Get(string userId, string id) => new GetRequest(service, userId, id);

        /// <summary>GET gmail/v1/users/{userId}/messages?q=…: the matching messages' ids.</summary>
        public class ListRequest : MessagesRequest<ListMessagesResponse>
        {
            public ListRequest(IClientService service, string userId) : base(service, userId)
            {
                Declare("q", "query");
            }

            [RequestParameter("q", RequestParameterType.Query)]
            public string Q { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "gmail/v1/users/{userId}/messages";
        }

        /// <summary>GET gmail/v1/users/{userId}/messages/{id}: one message.</summary>
        public class GetRequest : MessagesRequest<Message>
        {
            public GetRequest(IClientService service, string userId, string id) : base(service, userId)
            {
                Id = id;
                Declare("id", "path");
            }

            [RequestParameter("id", RequestParameterType.Path)]
            public string Id { get; }

            public override string MethodName => "get";
            public override string RestPath => "gmail/v1/users/{userId}/messages/{id}";
        }

        public abstract class MessagesRequest<TResponse> : ClientServiceRequest<TResponse>
        {
            protected MessagesRequest(IClientService service, string userId) : base(service)
            {
                UserId = userId;
                InitParameters();
                Declare("userId", "path");
            }

            [RequestParameter("userId", RequestParameterType.Path)]
            public string UserId { get; }

            public override string HttpMethod => "GET";

            // The client sends only the parameters that a request declares.
            protected void Declare(string name, string type)
            {
                RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = type == "path" });
            }
        }
    }
}

namespace Google.Apis.Gmail.v1.Data
{
    // The JSON names match these members but for case, which the serializer ignores.
    public class ListMessagesResponse
    {
        public IList<Message> Messages { get; set; }
    }

    public class Message
    {
        public string Id { get; set; }
        public string Snippet { get; set; }
        public long? InternalDate { get; set; }
    }

    public class MessagePart
    {
        public string MimeType { get; set; }
        public MessagePartBody Body { get; set; }
        public IList<MessagePart> Parts { get; set; }
    }

    public class MessagePartBody
    {
        public string Data { get; set; }
    }
}
