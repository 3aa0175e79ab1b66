namespace BetterTraders.Tests { }
