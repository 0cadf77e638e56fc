/* Stand-in for the card's minidriver: a plain library that can be loaded and freed. */
int minidriver_version(void) { return 1; }
