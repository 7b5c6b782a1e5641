public class Faction { }
