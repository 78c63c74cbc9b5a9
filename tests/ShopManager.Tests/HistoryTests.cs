using Xunit;

namespace Quaretix.InShop.ShopManager.Tests
{
   /// <summary>The last-viewed products history: newest first, no duplicates, capacity.</summary>
   public class HistoryTests
   {
      [Fact]
      public void ViewingAgainMovesToFrontAndCapacityDropsOldest()
      {
         var history = new History<int>();
         history.Capacity = 3;
         history.Add(1);
         history.Add(2);
         history.Add(3);
         history.Add(1);
         Assert.Equal(new[] { 1, 3, 2 }, history.ToArray());

         history.Add(4);
         Assert.Equal(new[] { 4, 1, 3 }, history.ToArray());
         Assert.Equal(new[] { 1, 3 }, history.TrimFirst().ToArray());

         // the dropped item can come back as a new entry
         history.Add(2);
         Assert.Equal(new[] { 2, 4, 1 }, history.ToArray());
      }
   }
}
