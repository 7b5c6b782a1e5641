public class RuntimeFactionManager { }
