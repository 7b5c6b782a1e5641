public class StatusInstance { }
