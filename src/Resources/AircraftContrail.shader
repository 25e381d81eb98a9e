Shader "Ember/AircraftContrail" {}
