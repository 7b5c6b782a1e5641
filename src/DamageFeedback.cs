public class DamageFeedback { }
