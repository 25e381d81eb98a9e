Shader "Ember/SpectreAirframe" {}
