public static class TopdownSpatialHash { }
