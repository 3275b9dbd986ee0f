using Xunit;
public class Smoke { [Fact] public void Runs() { Assert.Equal(64, DormeZo.Data.Hash(new byte[0]).Length); } }
