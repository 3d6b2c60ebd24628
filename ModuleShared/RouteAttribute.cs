using System;
using System.Net.Http;

namespace ModuleShared
{
    /// <summary>
    /// Defines a webservice route and HTTP Method type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RouteAttribute : Attribute
    {
        /// <summary>
        /// Routes default to GET when no method is given.
        /// </summary>
        public RouteAttribute(string route) : this(route, HttpMethod.Get) { }

        public RouteAttribute(string route, HttpMethod method)
        {
            Route = route;
            Method = method;
        }

        /// <summary>
        /// The route to this resource
        /// </summary>
        public string Route { get; set; }
        /// <summary>
        /// The HTTP method this resource responds to.
        /// </summary>
        public HttpMethod Method { get; set; }
    }
}
