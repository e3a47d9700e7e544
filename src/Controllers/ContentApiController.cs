/*
 * Serves a read-only HTTP content API with two actions. One lists the configured type loader names
 * and the supported languages. The other pages through content summaries of one type and turns
 * each one into a dictionary through that type's loader. Both actions first run the shared
 * header-based access check and wrap their data or errors in an ApiResponseObject: a failed check
 * gives 401, and an unknown type or a bad token gives 400. Paging state travels in an opaque token
 * that the paging service parses, so a follow-up request carries its offset and limit inside the
 * token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxteMex.Optimizely.Search.Interfaces;
using IxteMex.Optimizely.Search.Models;
using EPiServer;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace IxteMex.Optimizely.Search.Controllers
{
    public class ContentApiController : ControllerBase
    {
        private readonly IOptionsMonitor<ModuleOptions> _moduleOptionsMonitor;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICmsContentDataStore _cmsContentDataStore;
        private readonly IContentLoader _contentLoader;
        private readonly ITokenPagingService _tokenPagingService;

        public ContentApiController(IOptionsMonitor<ModuleOptions> moduleOptionsMonitor,
            IHttpContextAccessor httpContextAccessor, ICmsContentDataStore cmsContentDataStore,
            IContentLoader contentLoader, ITokenPagingService tokenPagingService)
        {
            _moduleOptionsMonitor = moduleOptionsMonitor;
            _httpContextAccessor = httpContextAccessor;
            _cmsContentDataStore = cmsContentDataStore;
            _contentLoader = contentLoader;
            _tokenPagingService = tokenPagingService;
        }

        [HttpGet]
        public IActionResult GetAllowedTypes()
        {
            // Data and paging start as null. Errors are added to this same object, so the 401 body
            // carries the access message.
            var response = new ApiResponseObject(null, null);

            var (hasAccess, message) = ValidateRequestHasAccess();

            if (!hasAccess)
            {
                response.AddError(message);
                return Unauthorized(response);
            }

            var moduleOptions = _moduleOptionsMonitor.CurrentValue;

            // The "types" and "languages" keys form the JSON shape that clients read. Both lists
            // come from the options current at call time, so reloaded configuration shows up on
            // the next request.
            response.Data = new Dictionary<string, string[]>
            {
                { "types", moduleOptions.ListConfiguredContentTypeLoaderNames().ToArray() },
                { "languages", moduleOptions.Language.DistinctSupported().ToArray() }
            };

            return Ok(response);
        }

        [HttpGet]
        public async Task<IActionResult> GetContentByTypeName([FromRoute] string typeName, [FromQuery] string token,
            [FromQuery] int limit = 100)
        {
            var response = new ApiResponseObject(null, null);

            var (hasAccess, message) = ValidateRequestHasAccess();

            if (!hasAccess)
            {
                response.AddError(message);
                return Unauthorized(response);
            }

            var options = _moduleOptionsMonitor.CurrentValue;

            // Looks up the loader by the route segment. A null result means no loader is
            // configured for that name, and the request is answered with 400.
            var matchingTypeLoader = options.GetContentTypeLoader(typeName);

            if (matchingTypeLoader == null)
            {
                response.AddError("Requested type not served by the API");
                return BadRequest(response);
            }

            // Without a token, paging starts at zero and uses the query limit, which defaults to
            // 100. A token replaces both values: a token holding offset 200 and limit 50 passes
            // 200 and 50 to the data store, whatever limit the query gave.
            var offset = 0;

            if (!string.IsNullOrEmpty(token))
            {
                var tokenParseResult = _tokenPagingService.ParseToken(token);

                if (!tokenParseResult.Success)
                {
                    response.AddError("Invalid token provided");
                    return BadRequest(response);
                }

                offset = tokenParseResult.Offset;
                limit = tokenParseResult.Limit;
            }

            var cultures = options.Language.DistinctSupportedCultures();
            // The loader's own TypeName is passed to the data store, not the raw route value.
            var contentSummaries = await _cmsContentDataStore.QueryContentTypeAsync(matchingTypeLoader.TypeName, offset, limit);

            var output = new List<Dictionary<string, object>>();

            // Each summary is loaded on its own. A null result or an exception adds an error for
            // that item and the loop goes on, so a 200 response can hold both data and errors.
            foreach (var contentSummary in contentSummaries)
            {
                try
                {
                    var content = matchingTypeLoader.LoadContent(contentSummary, _contentLoader, cultures);

                    if (content != null)
                        output.Add(content);
                    else
                        response.AddError($"No content returned from {matchingTypeLoader.TypeName} ContentTypeLoader for {contentSummary.IdGuid}");
                }
                catch (Exception ex)
                {
                    response.AddError(contentSummary.IdGuid, ex);
                }
            }

            // SetSize counts only the items that loaded, not the summaries returned, so skipped
            // items lower it. The base link is built from scheme, host and path and leaves out the
            // query string.
            var tokenRequest = new TokenPagingRequest
            {
                Offset = offset,
                Limit = limit,
                SetSize = output.Count,
                BaseLinkUrl =
                        $"{_httpContextAccessor.HttpContext.Request.Scheme}://{_httpContextAccessor.HttpContext.Request.Host}{_httpContextAccessor.HttpContext.Request.Path}"
            };

            response.Paging = _tokenPagingService.Construct(tokenRequest);
            response.Data = output;

            return Ok(response);
        }

        /// <summary>
        /// Grants access with an empty message when no access token is configured. Otherwise the
        /// header must be present and must equal the configured value by an exact, case-sensitive
        /// comparison, and the message tells a missing header apart from a wrong value. A header
        /// sent with several values is cast to one comma-joined string before the comparison.
        /// </summary>
        private (bool, string) ValidateRequestHasAccess()
        {
            var accessToken = _moduleOptionsMonitor.CurrentValue.AccessToken;
            if (!string.IsNullOrEmpty(accessToken))
            {
                if (!_httpContextAccessor.HttpContext.Request.Headers
                .ContainsKey(Constants.RequestHeaderAccessToken))
                {
                    return (false, "Missing required access token");
                }

                var requestAccessToken = (string)_httpContextAccessor.HttpContext.Request.Headers[Constants.RequestHeaderAccessToken];

                if (requestAccessToken != accessToken)
                {
                    return (false, "Invalid access token");
                }
            }

            return (true, string.Empty);
        }
    }
}
