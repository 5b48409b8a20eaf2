/*
 * Checks that ListResponse<T>.FromJSON reads a list page's value array into ResponseList and its
 * nextLink into NextLink, and that an empty string gives null.
 */
using AzureSDKWrapper.AzureCommon;
using Xunit;

namespace AzureSDKWrapper.Tests
{
    public class ListResponseTests
    {
        class Item { public string name { get; set; } }

        [Fact]
        public void ListPageKeepsItemsAndNextLink()
        {
            var page = ListResponse<Item>.FromJSON("{\"value\":[{\"name\":\"a\"},{\"name\":\"b\"}],\"nextLink\":\"http://127.0.0.1/next\"}");
            Assert.Equal(new[] { "a", "b" }, page.ResponseList.ConvertAll(i => i.name));
            Assert.Equal("http://127.0.0.1/next", page.NextLink);
            Assert.Null(ListResponse<Item>.FromJSON(""));
        }
    }
}
