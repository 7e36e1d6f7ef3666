public enum MapSize {
}
