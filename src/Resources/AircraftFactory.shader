Shader "Ember/AircraftFactory" {}
