public class MicroActionInformation { }
