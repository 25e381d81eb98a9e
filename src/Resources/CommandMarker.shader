Shader "Ember/CommandMarker" {}
