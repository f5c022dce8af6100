/*
 * Listens to HttpClient diagnostic events and, only while a span is active, turns outgoing
 * requests into spans through HttpOutProcessor. The start event creates the span and stores its id
 * as Activity baggage. The stop and exception events read that id back to finish the span with the
 * response or the error. Payload objects are read by reflection, and hosts are filtered before any
 * processing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using Renmelor.Agent.Core.Logging;
using Renmelor.Agent.Lambda.Trace;
using Renmelor.Agent.Trace;
namespace Renmelor.Agent.Lambda.Instrumentation.HTTP
{
    internal class RenmelorHttpObserver : IObserver<KeyValuePair<string, object>>
    {

        private static readonly string ACTIVITY_BAGGAGE_KEY = "X-RENMELOR-SPAN_ID";

        private static readonly ILogger logger = Logger.GetLogger(typeof(RenmelorHttpObserver));

        /// <summary>
        /// Matches API Gateway hosts such as abc123.execute-api.eu-west-1.amazonaws.com, capturing
        /// the region label.
        /// </summary>
        private static Regex _apiGatewayRegex = new Regex(@"\.execute-api\.([a-zA-Z0-9-]+).amazonaws.com");

        private RenmelorTracer _tracer;

        private HttpOutProcessor _processor;

        public RenmelorHttpObserver() : this(TraceSupport.Tracer)
        {

        }

        public RenmelorHttpObserver(RenmelorTracer tracer)
        {
            _tracer = tracer;
            _processor = new HttpOutProcessor(_tracer);
        }

        public void OnCompleted()
        {

        }

        public void OnError(Exception error)
        {
            logger.LogError("Error on RenmelorHttpObserver", error);
        }
        public void OnNext(KeyValuePair<string, object> value)
        {
            // Without an active span there is nothing to attach outgoing calls to, so every event
            // is ignored.
            if (_tracer.ActiveSpan?.Context?.SpanId == null)
            {
                return;
            }
            DoOnNext(value);
        }

        public void DoOnNext(KeyValuePair<string, object> value)
        {
            if (value.Key == "System.Net.Http.HttpRequestOut.Start" && IsContainsProperty(value.Value, "Request"))
            {
                var request = ResolveProperty<HttpRequestMessage>(value.Value, "Request");

                if (!Trackable(request?.RequestUri?.Host))
                {
                    return;
                }

                var spanId = _processor.ProcessRequest(request);

                // The id rides on the current Activity so that the matching stop or exception
                // event, which has no reference to this span, can find it.
                Activity.Current.AddBaggage(ACTIVITY_BAGGAGE_KEY, spanId);
            }
            else if (value.Key == "System.Net.Http.HttpRequestOut.Stop" && IsContainsProperty(value.Value, "Response"))
            {
                var response = ResolveProperty<HttpResponseMessage>(value.Value, "Response");
                if (!Trackable(response?.RequestMessage?.RequestUri?.Host))
                {
                    return;
                }

                var spanId = Activity.Current.GetBaggageItem(ACTIVITY_BAGGAGE_KEY);
                _processor.ProcessResponse(response, spanId);
            }
            else if (value.Key == "System.Net.Http.Exception" && IsContainsProperty(value.Value, "Exception"))
            {
                // When the payload has no Request property, the host filter is skipped and the
                // error is still reported.
                if (IsContainsProperty(value.Value, "Request"))
                {
                    var request = ResolveProperty<HttpRequestMessage>(value.Value, "Request");
                    if (!Trackable(request?.RequestUri?.Host))
                    {
                        return;
                    }
                }
                var exception = ResolveProperty<Exception>(value.Value, "Exception");
                var spanId = Activity.Current.GetBaggageItem(ACTIVITY_BAGGAGE_KEY);
                _processor.ProcessError(exception, spanId);
            }
        }

        /// <summary>
        /// Returns default(T) on any failure, including a missing property, a null payload or a
        /// failed cast, so callers must handle null.
        /// </summary>
        public T ResolveProperty<T>(object value, string property)
        {
            try
            {
                return (T)value.GetType().GetProperty(property).GetValue(value);
            }
            catch
            {
                return default(T);
            }
        }

        public bool IsContainsProperty(object value, string property)
        {
            try
            {
                return value.GetType().GetProperty(property) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rejects null hosts and monitoring.example hosts, and excludes amazonaws.com endpoints
        /// except API Gateway ones; e.g. s3.amazonaws.com is skipped while api.example.org is
        /// tracked.
        /// </summary>
        public bool Trackable(string host)
        {
            if (host == null || host.Contains("monitoring.example"))
            {
                return false;
            }

            return !host.Contains(".amazonaws.com") || _apiGatewayRegex.IsMatch(host);
        }
    }
}
