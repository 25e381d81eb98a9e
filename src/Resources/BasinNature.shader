Shader "Ember/BasinNature" {}
