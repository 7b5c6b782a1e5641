public static class BratavexPhysics2D { }
