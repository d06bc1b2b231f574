using System.Collections;
using Xunit;
namespace ObdeDex.Tests {
public class CoreRules {
 [Fact] public void JsonListTakesBothArrayForms() {
  var map = Json.Object("{\"a\":[1,2]}");
  Assert.Equal(2, Json.List(map, "a").Count);
  Assert.Equal(2, Json.List(Json.Read<System.Collections.Generic.Dictionary<string, object>>("{\"a\":[1,2]}"), "a").Count);
 }
}
}
